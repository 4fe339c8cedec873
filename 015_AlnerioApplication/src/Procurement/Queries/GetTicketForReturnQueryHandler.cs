/*
 * Builds the read-only data a client needs to start a return against a sold ticket: which lines
 * can still be returned and for how much, which products refuse returns, what was already refunded
 * per line, and which tenders still have money left to refund. The ticket comes from the shared
 * loader. A short series of AsNoTracking lookups then fetches product returnability, inventory
 * tracking modes, prior returned quantities, prior tender refunds and payment method names, each
 * keyed by Guid into a dictionary. The loop over order lines and the projection over tenders only
 * read those dictionaries, so no query runs per line.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.PaymentMethods.Entities;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.ValueObjects;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Queries;

public class GetTicketForReturnQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db)
    : IRequestHandler<GetTicketForReturnQuery, ReturnTicketDto>
{
    public async Task<ReturnTicketDto> Handle(GetTicketForReturnQuery request, CancellationToken ct)
    {
        Ticket ticket = await Alnerio.Application.Pos.TicketLoader.Load(db, tenant, request.TicketId, ct);

        // Load inventory items only for products on the ticket's lines — bounded
        // by the products on this sale, not the whole catalog. OrderLines.ProductId
        // is a local Guid FK (no cross-schema navigation), so this projects Guids.
        List<Guid> productIds = ticket.GetLines().Select(ol => ol.ProductId).ToList();
        // An empty product list skips the database round trip. A product missing from the result
        // is treated as returnable, because the loop starts isReturnable at true and only
        // overrides it on a hit.
        var itemMap = productIds.Count == 0
            ? new Dictionary<Guid, (bool IsReturnable, Guid? InventoryItemId)>()
            : await db.Products
                .AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .Select(p => new { p.Id, p.IsReturnable, p.InventoryItemId })
                .ToDictionaryAsync(p => p.Id, p => (p.IsReturnable, (Guid?)p.InventoryItemId), ct);

        // Snapshot tracking modes for the inventory items involved in this return.
        List<Guid> inventoryItemIds = itemMap.Values
            .Where(v => v.InventoryItemId.HasValue)
            .Select(v => v.InventoryItemId!.Value)
            .Distinct()
            .ToList();
        // Keys come from the products' inventory item IDs, but the loop looks them up by the order
        // line's own InventoryItemId. A line whose item is not among them falls back to tracking
        // mode None.
        var trackingModeByItem = inventoryItemIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.InventoryItems
                .AsNoTracking()
                .Where(i => inventoryItemIds.Contains(i.Id))
                .Select(i => new { i.Id, i.TrackingMode })
                .ToDictionaryAsync(i => i.Id, i => i.TrackingMode, ct);

        // Per-line quantity already returned, summed across every prior TicketReturn —
        // so the projection (and the handler's remaining-balance validation) nets out
        // prior returns instead of treating the line as untouched.
        List<Guid> returnedLineIds = ticket.GetReturns()
            .SelectMany(r => r.Lines)
            .Select(rl => rl.OriginalLineId)
            .Distinct()
            .ToList();
        // Rows are matched by the line IDs seen in the ticket's returns and then summed per order
        // line below. Two returns of 1 and 2 units on one line give 3.
        var returnedRows = await db.Set<TicketReturnLine>()
            .AsNoTracking()
            .Where(l => returnedLineIds.Contains(l.OrderLineId))
            .Select(l => new { l.OrderLineId, l.QuantityReturned, l.RefundAmount })
            .ToListAsync(ct);
        var returnedByLine = returnedRows
            .GroupBy(x => x.OrderLineId, x => (x.QuantityReturned, x.RefundAmount))
            .ToDictionary(g => g.Key, g => g.Sum(r => r.QuantityReturned));

        // Per-line refund amounts already issued on prior returns, preferring the
        // issued refund (RefundAmount) and falling back to the pro-rated line value
        // for legacy rows created before refunds were issued per line.
        List<ReturnRefundedLineDto> refundedLines = ticket.GetReturns()
            .SelectMany(r => r.Lines)
            .Select(rl => new ReturnRefundedLineDto(
                rl.OriginalLineId,
                rl.RefundAmount ?? rl.ReturnValue))
            .ToList();

        var returnLines = new List<ReturnEligibleLineDto>();
        var notReturnable = new List<ReturnNotReturnableDto>();

        // Voided lines are left out of both result lists. A non-returnable line is still added to
        // EligibleLines; its product is additionally listed in NotReturnableLines.
        foreach (OrderLine ol in ticket.GetLines().Where(l => l.State != "Voided"))
        {
            // Snapshot fields
            string snapshotPfName = ol.ProductNameSnapshot ?? string.Empty;
            string? snapshotPfCode = ol.ProductCodeSnapshot;
            string? snapshotPfBarcode = ol.ProductBarcodeSnapshot;
            string snapshotUvName = ol.UomNameSnapshot ?? string.Empty;
            string? snapshotUvAbbrev = ol.UomAbbreviationSnapshot;
            decimal snapshotUvCF = ol.UomConversionFactorSnapshot;

            // Returnability
            bool isReturnable = true;
            if (itemMap.TryGetValue(ol.ProductId, out var pfItem))
                isReturnable = pfItem.IsReturnable;
            // The All check keeps a single NotReturnable entry per product even when several lines
            // sell it.
            if (!isReturnable && notReturnable.All(n => n.ProductId != ol.ProductId))
                notReturnable.Add(new(ol.ProductId, snapshotPfName, null, "Product is not returnable"));

            string snapshotTrackingMode = "None";
            if (ol.InventoryItemId.HasValue && trackingModeByItem.TryGetValue(ol.InventoryItemId.Value, out string? itemMode))
                snapshotTrackingMode = itemMode;

            decimal originalQty = ol.Quantity;
            // Lines with no prior return rows read 0, so their full quantity stays returnable.
            decimal alreadyReturnedQty = returnedByLine.GetValueOrDefault(ol.Id, 0m);
            // Sold 3 with 1 already returned leaves 2, and every amount below scales by this
            // remaining quantity.
            decimal maxReturnableQty = originalQty - alreadyReturnedQty;

            // Both prices fall back to UnitPrice when their snapshot is null. If both are null,
            // gross equals net and the discount comes out zero.
            decimal undiscountedUnitPrice = ol.UndiscountedUnitPriceSnapshot ?? ol.UnitPrice;
            decimal unitEffectivePrice = ol.UnitPriceIncTaxSnapshot ?? ol.UnitPrice;

            decimal maxReturnableGross = maxReturnableQty * undiscountedUnitPrice;
            // The clamp keeps a line sold above its undiscounted price from producing a negative
            // discount.
            decimal maxReturnableDiscount = maxReturnableQty * Math.Max(0, undiscountedUnitPrice - unitEffectivePrice);
            decimal maxReturnableNet = maxReturnableQty * unitEffectivePrice;
            // Backs tax out of a tax-inclusive net, treating the rate as a fraction. With 2 units
            // at 10 undiscounted and 8 effective, gross is 20, discount 4 and net 16, and a rate
            // of 0.25 gives 16 − 16/1.25 = 3.2.
            decimal maxReturnableTax = Math.Max(0m, maxReturnableNet - maxReturnableNet / (1 + ol.TaxRateSnapshot));

            returnLines.Add(new ReturnEligibleLineDto(
                OriginalLineId: ol.Id,
                ProductNameSnapshot: snapshotPfName,
                ProductCodeSnapshot: snapshotPfCode,
                ProductBarcodeSnapshot: snapshotPfBarcode,
                UomNameSnapshot: snapshotUvName,
                UomAbbreviationSnapshot: snapshotUvAbbrev,
                UomConversionFactorSnapshot: snapshotUvCF,
                UnitPriceIncTaxSnapshot: ol.UnitPriceIncTaxSnapshot ?? ol.UnitPrice,
                UndiscountedUnitPriceSnapshot: undiscountedUnitPrice,
                TaxRateSnapshot: ol.TaxRateSnapshot,
                TaxCodeIdSnapshot: ol.TaxCodeIdSnapshot,
                TaxCodeLabelSnapshot: ol.TaxCodeLabelSnapshot,
                OriginalQuantity: originalQty,
                AlreadyReturnedQty: alreadyReturnedQty,
                MaxReturnableQty: maxReturnableQty,
                OriginalUnitPrice: ol.UnitPrice,
                LineDiscountType: ol.LineDiscountType,
                LineDiscountValue: ol.LineDiscountValue,
                MaxCustomerReturnableGross: maxReturnableGross,
                MaxCustomerReturnableDiscount: maxReturnableDiscount,
                MaxCustomerReturnableNet: maxReturnableNet,
                MaxCustomerReturnableTax: maxReturnableTax,
                MaxDiscountTakebackAmount: ol.DiscountTakebackAmount,
                MaxDiscountTakebackTax: ol.DiscountTakebackTax,
                SerialNumbers: ol.SerialNumbers.ToList(),
                LotNumber: ol.LotNumber,
                LotExpiryDate: ol.LotExpiryDate,
                InventoryItemId: ol.InventoryItemId,
                SnapshotTrackingMode: snapshotTrackingMode));
        }

        // Load tendered payments not yet fully refunded
        var tenders = ticket.GetTenders();
        var tenderIds = tenders.Select(t => t.Id).ToList();

        // Grouped and summed in the database, so each tender ID maps to its total refunded across
        // all prior returns. A tender never refunded is absent and reads as 0 below.
        var refundedByTender = await db.Set<TicketReturnRefundTender>()
            .AsNoTracking()
            .Where(rt => tenderIds.Contains(rt.OriginalTenderId))
            .GroupBy(rt => rt.OriginalTenderId)
            .Select(g => new { OriginalTenderId = g.Key, Refunded = g.Sum(rt => rt.AmountRefunded) })
            .ToDictionaryAsync(g => g.OriginalTenderId, g => g.Refunded, ct);

        var methodIds = tenders.Select(t => t.PaymentMethodId).Distinct().ToList();
        // Current method names are preferred. A tender whose method is not found keeps the name
        // stored on the tender itself.
        var methodNames = methodIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Set<PaymentMethodBase>()
                .AsNoTracking()
                .Where(m => methodIds.Contains(m.Id))
                .Select(m => new { m.Id, m.Name })
                .ToDictionaryAsync(m => m.Id, m => m.Name, ct);

        var refundTenders = tenders
            .Select(t =>
            {
                decimal alreadyRefunded = refundedByTender.GetValueOrDefault(t.Id, 0m);
                // The clamp stops over-refunded tenders from showing negative balances, and the
                // Where below drops any tender left at zero. For example, 50 tendered with 30
                // refunded leaves 20, which also starts out as the amount pending confirmation.
                decimal remainingAmount = Math.Max(0m, t.Amount - alreadyRefunded);
                return new ReturnRefundTenderDto(
                    TenderId: t.Id,
                    PaymentMethodId: t.PaymentMethodId,
                    PaymentMethodName: methodNames.GetValueOrDefault(t.PaymentMethodId, t.PaymentMethodName),
                    AmountTendered: t.Amount,
                    AlreadyRefunded: alreadyRefunded,
                    RemainingAmount: remainingAmount,
                    AmountPendingConfirmation: remainingAmount,
                    IsElectronic: t.IsElectronic,
                    Code: t.Code,
                    Nature: t.Nature);
            })
            .Where(t => t.RemainingAmount > 0m)
            .ToList();

        // FiscalStatus is sent in string form, and the ticket's BranchId is exposed as StoreId.
        // RefundedLines holds one entry per prior return line, so a line returned twice appears
        // twice.
        return new ReturnTicketDto(
            TicketId: ticket.Id,
            TicketNumber: ticket.TicketNumber,
            StoreId: ticket.BranchId,
            TicketType: ticket.TicketType,
            FiscalStatus: ticket.FiscalStatus.ToString(),
            TaxScheme: ticket.TaxScheme,
            PricesIncludeTax: ticket.PricesIncludeTax,
            EligibleLines: returnLines,
            NotReturnableLines: notReturnable,
            RefundedLines: refundedLines,
            RefundTenders: refundTenders);
    }
}
