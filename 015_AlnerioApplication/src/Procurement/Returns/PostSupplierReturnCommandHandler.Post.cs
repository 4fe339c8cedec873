/*
 * Posts a supplier return in two phases. All reads and checks run before the transaction opens:
 * the supplier, an optional invoice of the same supplier and branch, items, units, caps, and the
 * refund target. All writes run inside the transaction once the store is locked. Per-invoice-line
 * state, carried across the line loop, lets several lines against one invoice line price against
 * each other. The totals then feed a credit entry and, for a refund taken now, a refund entry,
 * both appended to the supplier ledger before save and commit.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Suppliers;
using Alnerio.Application.Shifts;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Procurement.Services;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Shifts.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Returns;

public sealed partial class PostSupplierReturnCommandHandler
{
    /// <summary>
    /// One attempt at posting the return: resolves and caps the lines, takes the stock out of the
    /// store, totals the return, books the supplier's credit (and any refund taken now) on the
    /// ledger, and commits all of it together.
    /// </summary>
    private async Task<SupplierReturnDto> PostOnceAsync(
        PostSupplierReturnCommand request, string hash, StoreRef store, CancellationToken ct)
    {
        var calendar = await _calendar.GetAsync(ct);
        var now = calendar.UtcNow();

        var supplier = await _db.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.SupplierId && s.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Supplier), request.SupplierId);

        PurchaseInvoice? invoice = null;
        // The invoice must match tenant and branch as well as id, so an invoice of another branch
        // surfaces as not found.
        if (request.PurchaseInvoiceId is { } invoiceId)
        {
            invoice = await _db.PurchaseInvoices.AsNoTracking().Include(i => i.Lines)
                .FirstOrDefaultAsync(i => i.Id == invoiceId && i.TenantId == _tenant.TenantId
                                          && i.BranchId == request.BranchId, ct)
                ?? throw new NotFoundException(nameof(PurchaseInvoice), invoiceId);
            if (invoice.SupplierId != supplier.Id)
                throw new DomainException("SUPPLIER_RETURN_INVOICE_MISMATCH",
                    "The invoice belongs to another supplier.");
        }

        // Ids from every invoice line are included, not only the returned ones, because the
        // final-return test below checks each invoice line's received base quantity.
        var itemIds = request.Lines.Select(l => l.InventoryItemId)
            .Concat(invoice?.Lines.Select(l => l.InventoryItemId) ?? []).Distinct().ToList();
        var items = await _db.InventoryItems.AsNoTracking()
            .Where(i => i.TenantId == _tenant.TenantId && itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);
        // Each item's base unit and every invoice line's unit are added so the lookups handed to
        // Resolve, EnforceCaps and ReceivedBase include them.
        var unitIds = request.Lines.Select(l => l.UomId)
            .Concat(items.Values.Select(i => i.BaseUomId))
            .Concat(invoice?.Lines.Select(l => l.UomId) ?? []).Distinct().ToList();
        var units = await _db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => unitIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, ct);

        var lines = request.Lines.Select(l => Resolve(l, items, units, invoice)).ToList();
        var returned = invoice is null
            ? InvoiceReturned.None
            : await PurchaseInvoiceReturns.LoadAsync(_db, _tenant.TenantId, invoice.Id, ct);
        var states = invoice is null
            ? new Dictionary<Guid, InvoiceLineState>()
            : EnforceCaps(lines, returned, items, units);

        // A refund into the drawer needs the till's open shift; resolved before anything is written.
        var refundPiasters = Piasters.From(request.RefundNow);
        // Only a positive refund picks a target: the drawer needs an open shift, and anything else
        // needs an external payment method.
        var refundToDrawer = refundPiasters > 0 && request.RefundSource == SupplierPaymentSources.Drawer;
        Guid? shiftId = null;
        PaymentMethod? refundMethod = null;
        if (refundToDrawer)
        {
            var drawer = await ShiftDrawers.ResolveForMoneyAsync(_db, _tenant,
                request.BranchId, request.DrawerTerminalId, ct);
            shiftId = drawer.ShiftId
                ?? throw new DomainException("SUPPLIER_REFUND_REQUIRES_SHIFT",
                    "Taking a refund into the drawer needs an open shift on this branch.");
        }
        else if (refundPiasters > 0)
        {
            refundMethod = await SupplierPaymentMethods.ExternalAsync(_db, request.RefundMethodId, ct);
        }

        // The transaction opens only after every check has passed. The store lock, the return
        // number and the stock removals all happen inside it.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        await StoreDirectory.LockForWriteAsync(_db, _tenant.TenantId, store, false, ct);

        var number = await NextNumberAsync(calendar, ct);
        var ret = SupplierReturn.Create(
            _tenant.TenantId, number, supplier.Id, store, invoice?.Id, request.Reason,
            request.Notes, request.RepresentativeName, request.CreditNoteReference,
            AsCalendarDate(request.CreditNoteDate), request.IdempotencyKey, hash, _tenant.UserId, now);
        _db.SupplierReturns.Add(ret);

        foreach (var line in lines)
        {
            var input = line.Input;
            decimal net;
            decimal unitPrice;
            // A preset prices the line off its invoice line; otherwise the typed price stands.
            if (input.PricePreset is { } preset && line.InvoiceLine is { } invoiceLine)
            {
                // States come from EnforceCaps. A preset line is priced from the invoice line's
                // figures and from the lines already counted against it.
                var state = states[invoiceLine.Id];
                net = SupplierReturnMath.PresetNet(preset, invoiceLine.LineNet, state.Received, state.Paid,
                    state.BaseBefore, state.NetBefore, line.BaseQuantity, state.EarlierAllBy(preset));
                // For a preset, the unit price is derived from the net and quantity instead of
                // being taken from the input.
                unitPrice = SupplierReturnMath.UnitPriceOf(net, input.Quantity);
            }
            else
            {
                net = SupplierReturnMath.LineNet(input.Quantity, input.UnitPrice);
                unitPrice = input.UnitPrice;
            }

            // Later lines against the same invoice line see this one as already returned.
            if (line.InvoiceLine is { } charged)
            {
                var state = states[charged.Id];
                // Example: two lines of 3 and 2 base units against one invoice line. When the
                // second is priced, BaseBefore has already grown by 3 and NetBefore by the first
                // line's net.
                state.BaseBefore += line.BaseQuantity;
                state.NetBefore += net;
                if (input.PricePreset is { } used) state.PresetsBefore.Add(used);
            }

            var serials = input.SerialNumbers ?? [];
            var returnLine = ret.AddLine(line.Item.Id, line.Uom.Id, input.Quantity, line.BaseQuantity,
                unitPrice, net, input.PricePreset, line.InvoiceLine?.Id, serials);
            _db.SupplierReturnLines.Add(returnLine);

            // Stock is removed line by line. The carrying cost and lot of each removal are then
            // stamped on its return line.
            var stock = await SupplierReturnStock.RemoveAsync(_db, _tenant.TenantId, _tenant.UserId,
                new SupplierReturnStockLine(line.Item, line.Uom, store, input.Quantity, line.BaseQuantity,
                    input.BatchStockId, serials, line.InvoiceLine?.SerialNumberList,
                    ret.Id, number, request.Reason), ct);
            returnLine.RecordStock(stock.CarryingCost, stock.Lot?.Id, stock.Lot?.BatchNumber, stock.Lot?.ExpiryDate);
        }

        // Without typed figures, a return against an invoice takes its share of the invoice's
        // discount and VAT; the return that empties the invoice takes the exact remainder.
        var netNow = lines.Count == 0 ? 0m : ret.Lines.Sum(l => l.LineNet);
        // Invoice lines touched now are judged by their running BaseBefore, and the others by what
        // earlier returns took. The return is final only when every invoice line reaches its
        // received base quantity.
        var isFinal = invoice is not null && invoice.Lines.All(l =>
            (states.TryGetValue(l.Id, out var s) ? s.BaseBefore : returned.For(l.Id).BaseQuantity)
            >= ReceivedBase(l, items, units));
        // A typed discount or VAT takes precedence. Otherwise an invoice return takes a share, and
        // a return with no invoice takes zero. The VAT share is computed from the discount just
        // resolved.
        var discount = request.DiscountAmount
                       ?? (invoice is null ? 0m : SupplierReturnMath.DiscountShare(
                           invoice.InvoiceDiscount, invoice.Subtotal, netNow, returned.Discount, isFinal));
        var vat = request.VatAmount
                  ?? (invoice is null ? 0m : SupplierReturnMath.VatShare(
                      invoice.VatAmount, invoice.Subtotal, invoice.InvoiceDiscount, netNow, discount, returned.Vat, isFinal));
        // Totalling comes before the ledger steps, which read EffectiveCredit and RefundNow from
        // the return.
        ret.Total(discount, vat, request.RefundNow, request.RefundSource, refundMethod?.Id);
        ret.SumCarryingCost();

        var entries = new List<SupplierLedgerEntry>();
        // The credit is booked as a negative amount, and only when it is positive in piasters.
        var credit = Piasters.From(ret.EffectiveCredit);
        if (credit > 0)
        {
            entries.Add(new SupplierLedgerEntry(
                SupplierTransactionTypes.Return, -credit, DocumentType: "SupplierReturn", DocumentId: ret.Id,
                SupplierReference: ret.CreditNoteReference, Notes: ret.Notes));
        }

        var refunded = Piasters.From(ret.RefundNow);
        if (refunded > 0)
        {
            CashMovement? movement = null;
            if (refundToDrawer)
            {
                // The open shift is pinned inside the transaction before the cash-in is added, and
                // the new movement is added directly to CashMovements.
                await ShiftPayments.PinOpenShiftAsync(_db, shiftId, ct);
                var shift = await _db.Shifts.AsNoTracking().FirstAsync(s => s.Id == shiftId, ct);
                movement = shift.AddCashMovement("CashIn", Piasters.ToEgp(refunded),
                    SupplierPaymentMethods.CashInReason(SupplierPaymentMethods.ReturnCashInPrefix, supplier, number),
                    _tenant.UserId, _tenant.TerminalId);
                _db.CashMovements.Add(movement);
            }

            // The shift and cash movement are linked only when the refund went to the drawer.
            entries.Add(new SupplierLedgerEntry(
                SupplierTransactionTypes.Refund, refunded, DocumentType: "SupplierReturn", DocumentId: ret.Id,
                PaymentSource: ret.RefundSource, PaymentMethodId: ret.RefundMethodId,
                ShiftId: refundToDrawer ? shiftId : null, CashMovementId: movement?.Id));
        }

        // A return with neither a credit nor a refund appends nothing.
        if (entries.Count > 0)
            await SupplierLedger.AppendAsync(_db, _tenant.TenantId, supplier.Id, ret.BranchId,
                _tenant.UserId, now, entries, ct);

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        _logger.LogInformation("Supplier return {Number} posted for supplier {SupplierId}", number, supplier.Id);
        // The result is read back by id after the commit.
        return await ReadAsync(ret.Id, ct);
    }
}
