/*
 * Reads the ticket, its lines, their products and inventory items, and earlier non-rejected
 * customer returns. It then builds one eligible entry per non-voided returnable line. Per-unit and
 * remaining refund figures come from ReturnRefundAmount, and the tender list comes from
 * ReturnCashRefund. The reported cash is the sum of what the cash tenders still have available.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Sales.ReturnTickets;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Queries;

/// <summary>
/// Builds the return view of one closed sale: its live lines with what is still returnable and
/// what the customer paid for them, the products flagged not returnable, and the tenders with
/// money left to refund. It only reads data and saves nothing.
/// </summary>
public class GetTicketForReturnQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db)
    : IRequestHandler<GetTicketForReturnQuery, ReturnTicketDto>
{
    public async Task<ReturnTicketDto> Handle(GetTicketForReturnQuery request, CancellationToken ct)
    {
        var ticket = await db.Tickets.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TicketId && t.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException("Ticket", request.TicketId);
        // This check runs right after the ticket is found and before any line is queried.
        ReturnTicketEligibility.EnsureReturnable(ticket.State);

        // All lines are loaded: the paid-per-unit share spreads the grand total across them.
        var lines = await db.OrderLines.AsNoTracking()
            .Where(l => l.TicketId == ticket.Id && l.TenantId == tenant.TenantId)
            .ToListAsync(ct);

        // Distinct ids keep the IN list short when several lines sell one product. The dictionary
        // then lets each line find its product by id.
        var productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.IsReturnable, p.InventoryItemId })
            .ToDictionaryAsync(p => p.Id, ct);
        // Only products linked to an inventory item add an id. The tracking mode per item later
        // decides whether a line is serial.
        var itemIds = products.Values.Where(p => p.InventoryItemId != null)
            .Select(p => p.InventoryItemId!.Value).Distinct().ToList();
        var trackingByItem = await db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, i => i.TrackingMode, ct);

        // Rejected returns give nothing back, so they do not count as returned.
        var lineIds = lines.Select(l => l.Id).ToList();
        // A lookup returns an empty sequence for a line with no prior returns, so the loop needs
        // no null check.
        var priorByLine = (await db.CustomerReturns.AsNoTracking()
                .Where(r => r.TenantId == tenant.TenantId && lineIds.Contains(r.OrderLineId) && r.Status != "Rejected")
                .Select(r => new { r.OrderLineId, r.QuantityReturned, r.RefundAmount })
                .ToListAsync(ct))
            .ToLookup(r => r.OrderLineId);

        var eligible = new List<ReturnEligibleLineDto>();
        var notReturnable = new List<ReturnNotReturnableDto>();
        // Voided lines are skipped here but stay in lines, which is the list PaidPerUnit and
        // RemainderMax receive.
        foreach (var line in lines.Where(l => l.State != "Voided"))
        {
            var product = products.GetValueOrDefault(line.ProductId);
            // A product missing from the catalogue is treated as returnable.
            if (product is { IsReturnable: false })
            {
                // A product sold on several lines is listed only once among the not-returnable
                // products.
                if (notReturnable.All(n => n.ProductId != line.ProductId))
                    notReturnable.Add(new ReturnNotReturnableDto(line.ProductId, line.ProductNameAr, line.ProductNameEn));
                continue;
            }

            var prior = priorByLine[line.Id].ToList();
            // Example: a line of 5 with earlier returns of 2 and 1 reports returned 3 and
            // remaining 2. Math.Max keeps remaining at zero if returns ever exceed the quantity.
            var returned = prior.Sum(r => r.QuantityReturned);
            var itemId = product?.InventoryItemId;
            // mode stays null when the product has no item or the item has no row, and the line
            // then counts as not serial.
            var mode = itemId is { } id ? trackingByItem.GetValueOrDefault(id) : null;
            var paidPerUnit = ReturnRefundAmount.PaidPerUnit(lines, ticket.GrandTotal, line);

            eligible.Add(new ReturnEligibleLineDto(
                line.Id, line.ProductId, line.ProductNameAr, line.ProductNameEn, line.UnitPrice,
                line.Quantity, returned, Math.Max(0m, line.Quantity - returned),
                line.SerialNumber, line.BatchNumber, mode == "Serial", itemId,
                paidPerUnit,
                ReturnRefundAmount.RemainderMax(lines, ticket.GrandTotal, line,
                    prior.Select(r => (r.QuantityReturned, r.RefundAmount))),
                line.UnitCode));
        }

        var tenders = await ReturnCashRefund.TendersAsync(db, tenant.TenantId, ticket.Id, ct);
        // The tender type is matched ignoring case, so "cash" and "CASH" both count.
        var cash = tenders.Where(t => string.Equals(t.TenderType, "Cash", StringComparison.OrdinalIgnoreCase))
            .Sum(t => t.Available);

        // A ticket with no ClosedAt reports its creation time instead.
        return new ReturnTicketDto(
            ticket.Id, ticket.TicketNumber, ticket.DisplayNumber, ticket.ClosedAt ?? ticket.CreatedAt,
            ticket.GrandTotal, ticket.BranchId, eligible, cash, tenders, notReturnable);
    }
}
