using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Suppliers;
using Alnerio.Application.Shifts;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Procurement.Services;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Domain.Shifts.Entities;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Time;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Invoices;

/// <summary>
/// Books a supplier invoice: receipts its lines into the store's stock, records the
/// purchase against the supplier, and — when some of it is paid at once — pays it
/// from the drawer or through another payment method.
/// </summary>
public sealed class PostPurchaseInvoiceCommandHandler : IRequestHandler<PostPurchaseInvoiceCommand, PurchaseInvoiceDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<PostPurchaseInvoiceCommandHandler> _logger;
    private readonly IAuditOutcome _audit;

    public PostPurchaseInvoiceCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<PostPurchaseInvoiceCommandHandler> logger,
        IAuditOutcome audit)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
        _audit = audit;
    }

    public async Task<PurchaseInvoiceDto> Handle(PostPurchaseInvoiceCommand request, CancellationToken ct)
    {
        // A click is delivered twice all the time (a flaky network, a backgrounded tab).
        // Recording the invoice twice would receipt the stock twice and pay the supplier
        // twice, so a retry gets back the invoice the first attempt already made — and
        // nothing else: no stock receipt, no ledger entry.
        var replayStoreId = await ReplayStoreIdAsync(request, ct);
        // The store used here is only a best guess before the lock. A named store, a purchase
        // order store or the branch's selling store can differ from what ResolveAsync picks later,
        // which is why the catch blocks look again with the resolved store.
        var preExisting = await ExistingByKeyAsync(request, replayStoreId, ct);
        if (preExisting is { } replay)
        {
            _audit.Replayed();
            return await PurchaseInvoiceReader.ReadAsync(_db, _tenant.TenantId, (await _calendar.GetAsync(ct)).IanaZoneId(), replay, ct);
        }

        // Checked before any store or shift lookup. A caller without the permission learns nothing
        // more than the refusal.
        if (Piasters.From(request.PaidNow) > 0 && !_tenant.HasPermission("suppliers:pay"))
            throw new ForbiddenException("Permission 'suppliers:pay' is required to pay a supplier.");

        var store = await StoreDirectory.ResolveAsync(
            _db, _tenant.TenantId, request.BranchId,
            request.StoreId ?? await PurchaseOrderStoreIdAsync(request, ct), ct);

        // Each pass of the loop is one full attempt inside its own transaction. A failed attempt
        // rolls back, so nothing from it survives into the next pass.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await PostOnceAsync(request, store, ct);
            }
            catch (DbUpdateException ex)
            {
                // The failed attempt's entities are still tracked. Without clearing them, the
                // lookup and the next attempt would see them and save them again.
                _db.ChangeTracker.Clear();

                // A unique-index rejection may mean a concurrent request with the same key
                // committed first. That invoice is returned in place of a retry.
                if (await ExistingByKeyAsync(request, store.StoreId, ct) is { } concurrent)
                {
                    _audit.Replayed();
                    return await PurchaseInvoiceReader.ReadAsync(_db, _tenant.TenantId, (await _calendar.GetAsync(ct)).IanaZoneId(), concurrent, ct);
                }

                // As with a sale: the unique number or idempotency index rejected it, which
                // says nothing about what the user did — but only five tries are spent on
                // it, so a tenant that is somehow always colliding still gets an answer.
                if (attempt >= 5)
                    throw DocumentNumberRetry.Exhausted(_logger, ex, "Purchase invoice");

                _logger.LogWarning("Purchase invoice post collided (number or unique index); retrying (attempt {Attempt})", attempt);
            }
            catch (DomainException) when (request.IdempotencyKey is not null)
            {
                // A concurrent attempt with the same key may already have posted the
                // invoice; the lookup maps this request back to it.
                _db.ChangeTracker.Clear();

                if (await ExistingByKeyAsync(request, store.StoreId, ct) is { } onOtherStore)
                {
                    _audit.Replayed();
                    return await PurchaseInvoiceReader.ReadAsync(_db, _tenant.TenantId, (await _calendar.GetAsync(ct)).IanaZoneId(), onOtherStore, ct);
                }

                throw;
            }
        }
    }

    /// <summary>
    /// The invoice this submission already posted, when it carries a key that one holds.
    /// Without the key there is nothing to look for. A key reused for a different
    /// request is refused.
    /// </summary>
    /// <param name="storeId">The store the submission resolves to.</param>
    private async Task<Guid?> ExistingByKeyAsync(PostPurchaseInvoiceCommand request, Guid storeId, CancellationToken ct)
    {
        if (request.IdempotencyKey is null) return null;

        // The number goes with it, for the refusal below.
        var original = await _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.TenantId == _tenant.TenantId && p.IdempotencyKey == request.IdempotencyKey)
            .Select(p => new { p.Id, p.Number, p.SupplierId, p.BranchId, p.StoreId, p.NetTotal, p.PaidNow, p.RequestHash })
            .FirstOrDefaultAsync(ct);

        if (original is null) return null;

        // A row with a request hash is matched on it: the current hash, or — for the store
        // it was posted into — the older hash that had no store in it. A row without a hash
        // is matched on its supplier, branch, store and totals.
        var resolvedStoreId = request.StoreId is null ? original.StoreId : storeId;
        var storeMatches = original.StoreId == storeId;
        bool matches;
        // A hash that matches neither form means the key came back with a different body, and that
        // is refused instead of replayed.
        if (original.RequestHash is { } hash)
            matches = hash == PurchaseInvoiceRequestHash.Compute(request, resolvedStoreId)
                || (storeMatches && hash == PurchaseInvoiceRequestHash.ComputeV1(request));
        else
            matches = storeMatches
                && original.SupplierId == request.SupplierId
                && original.BranchId == request.BranchId
                && RequestedNetTotal(request) == original.NetTotal
                && PurchaseInvoiceMath.RoundMoney(request.PaidNow) == original.PaidNow;
        if (!matches)
            throw IdempotencyKeyReused.For("invoice", original.Id, original.Number, "supplier");

        return original.Id;
    }

    /// <summary>
    /// The store this submission will post into, for the replay check before posting:
    /// the named store, else the purchase order's store, else the branch's selling store.
    /// </summary>
    private async Task<Guid> ReplayStoreIdAsync(PostPurchaseInvoiceCommand request, CancellationToken ct)
    {
        // Guid.Empty is returned only when there is no key or no store to find. ExistingByKeyAsync
        // returns before using it when there is no key.
        if (request.IdempotencyKey is null) return Guid.Empty;

        var preferred = request.StoreId
            ?? await PurchaseOrderStoreIdAsync(request, ct);
        if (preferred is { } id) return id;

        return await _db.Stores.AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId && s.BranchId == request.BranchId && s.IsSellingStore)
            .Select(s => (Guid?)s.Id)
            .FirstOrDefaultAsync(ct) is { } storeId
            ? storeId
            : Guid.Empty;
    }

    /// <summary>
    /// The purchase order's store when the invoice names a purchase order on this
    /// branch — one cheap query, no lock. Null otherwise.
    /// </summary>
    private async Task<Guid?> PurchaseOrderStoreIdAsync(PostPurchaseInvoiceCommand request, CancellationToken ct)
    {
        // A purchase order on another branch or tenant yields null here rather than an error. The
        // mismatch is reported later by EnsureReceivable.
        if (request.PurchaseOrderId is not { } poId) return null;

        return (await _db.PurchaseOrders.AsNoTracking()
            .Where(p => p.Id == poId && p.TenantId == _tenant.TenantId && p.BranchId == request.BranchId)
            .Select(p => (Guid?)p.StoreId)
            .FirstOrDefaultAsync(ct));
    }

    /// <summary>
    /// What this request's invoice comes to — summing the lines the same way the invoice
    /// does and applying the invoice discount and VAT.
    /// </summary>
    private static decimal? RequestedNetTotal(PostPurchaseInvoiceCommand request)
    {
        try
        {
            // Each line is summed unrounded and the total is rounded once. That matches how the
            // invoice totals itself, so the comparison with the stored NetTotal is like for like.
            var lineNets = request.Lines.Sum(l => PurchaseInvoiceMath.LineNet(l.Quantity, l.UnitPrice, l.LineDiscount));
            return PurchaseInvoiceMath.NetTotal(
                PurchaseInvoiceMath.RoundMoney(lineNets), request.InvoiceDiscount, request.VatAmount);
        }
        catch (DomainException)
        {
            // A request whose lines do not calculate cannot match whatever the key points at.
            return null;
        }
    }

    private async Task<PurchaseInvoiceDto> PostOnceAsync(PostPurchaseInvoiceCommand request, StoreRef store, CancellationToken ct)
    {
        var businessCalendar = await _calendar.GetAsync(ct);
        var now = businessCalendar.UtcNow();

        // Read before the transaction; the tenant is filtered on every query.
        var supplier = await _db.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.SupplierId && s.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Supplier), request.SupplierId);

        if (!supplier.IsActive)
            throw new DomainException("SUPPLIER_INACTIVE", "This supplier is deactivated. Reactivate it before booking an invoice.");

        if (!await _db.Branches.AnyAsync(b => b.Id == request.BranchId && b.TenantId == _tenant.TenantId, ct))
            throw new NotFoundException("Branch", request.BranchId);

        // The same supplier invoice booked twice is refused unless the user confirms it.
        var supplierNumber = string.IsNullOrWhiteSpace(request.SupplierInvoiceNumber)
            ? null : request.SupplierInvoiceNumber.Trim();
        if (supplierNumber is not null && !request.ConfirmDuplicateSupplierInvoice)
        {
            var existing = await _db.PurchaseInvoices.AsNoTracking()
                .Where(p => p.TenantId == _tenant.TenantId
                         && p.SupplierId == supplier.Id
                         && p.SupplierInvoiceNumber == supplierNumber)
                .Select(p => p.Number)
                .FirstOrDefaultAsync(ct);

            if (existing is not null)
                throw new Alnerio.Domain.Common.DomainException(
                    "PURCHASE_INVOICE_SUPPLIER_NUMBER_DUPLICATE",
                    $"Supplier invoice {supplierNumber} is already booked as {existing}. Confirm to book it again.")
                {
                    Details = new { supplierInvoiceNumber = supplierNumber, existingInvoice = existing }
                };
        }

        // Any number of serials, but no serial twice across the invoice.
        var serials = request.Lines.SelectMany(l => l.SerialNumbers ?? [])
            .Select(s => s.Trim()).ToList();
        if (serials.Count != serials.Distinct(StringComparer.Ordinal).Count())
            throw new DomainException("SERIALS_DUPLICATE", "Serial numbers must not contain duplicates.");

        var itemIds = request.Lines.Select(l => l.InventoryItemId).Distinct().ToList();
        var items = await _db.InventoryItems.AsNoTracking()
            .Where(i => i.TenantId == _tenant.TenantId && itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        var units = await _db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => u.TenantId == _tenant.TenantId)
            .ToDictionaryAsync(u => u.Id, ct);

        // Paying out of the drawer needs an open shift on the branch; any other source
        // needs an external payment method.
        var payingNow = Piasters.From(request.PaidNow) > 0;
        // Any source other than the exact string "Drawer" goes through an external payment method,
        // even an unrecognised one.
        var payFromDrawer = payingNow && request.PaymentSource == "Drawer";

        Guid? shiftId = null;
        PaymentMethod? paymentMethod = null;

        if (payFromDrawer)
        {
            shiftId = (await ShiftDrawers.ResolveForMoneyAsync(
                _db, _tenant, request.BranchId, request.DrawerTerminalId, ct)).ShiftId
                ?? throw new DomainException("SUPPLIER_PAYMENT_REQUIRES_SHIFT",
                    "Paying from the drawer needs an open shift on this branch.");
        }
        else if (payingNow)
        {
            paymentMethod = await SupplierPaymentMethods.ExternalAsync(_db, request.PaymentMethodId, ct);
        }

        // Against a purchase order, the order must match before anything is written;
        // its received quantities move with the receipt.
        Guid? poId = request.PurchaseOrderId;
        // Refused before any read of the order, so a line can never attach to an order the invoice
        // does not name.
        if (poId is null && request.Lines.Any(l => l.PurchaseOrderLineId is not null))
            throw new DomainException(
                "PURCHASE_INVOICE_PO_LINE_MISMATCH",
                "A line received against a purchase order needs the invoice to name that purchase order.");

        PurchaseOrder? purchaseOrder = null;
        if (poId is not null)
        {
            // An untracked, lock-free check lets an obvious mismatch fail before the transaction
            // opens. The authoritative check repeats under the lock below.
            purchaseOrder = await LoadPurchaseOrderAsync(poId.Value, tracked: false, ct);

            EnsureReceivable(
                purchaseOrder,
                supplier.Id,
                request.BranchId,
                store,
                await StoreNameAsync(purchaseOrder.StoreId, ct));
        }

        // One transaction over everything that changes the stock and the supplier, so a
        // failure leaves the invoice un-booked rather than half.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // The shift is pinned inside the transaction so it cannot close between the check above
        // and the cash movement written below.
        if (payFromDrawer)
            await ShiftPayments.PinOpenShiftAsync(_db, shiftId, ct);

        await StoreDirectory.LockForWriteAsync(_db, _tenant.TenantId, store, false, ct);

        // The number is the count of today's invoices plus one, for example a fifth invoice gets
        // PI-yyyyMMdd-0005. Two concurrent posts can draw the same number, and the unique index
        // rejection sends one of them round the retry loop.
        var number = await NextNumberAsync(businessCalendar, ct);

        var invoice = PurchaseInvoice.Create(
            _tenant.TenantId, number, supplier.Id, store, _tenant.UserId, now,
            purchaseOrderId: poId,
            supplierInvoiceNumber: supplierNumber,
            supplierInvoiceDate: AsCalendarDate(request.SupplierInvoiceDate),
            notes: request.Notes, idempotencyKey: request.IdempotencyKey,
            requestHash: request.IdempotencyKey is null
                ? null
                : PurchaseInvoiceRequestHash.Compute(request, store.StoreId));

        foreach (var line in request.Lines)
            invoice.AddLine(line.InventoryItemId, line.UomId, line.Quantity, line.BonusQuantity,
                line.UnitPrice, line.LineDiscount,
                line.BatchNumber, AsCalendarDate(line.ExpiryDate),
                line.SerialNumbers, line.PurchaseOrderLineId);

        // Totals are recomputed here rather than taken from the request.
        invoice.Total(request.InvoiceDiscount, request.VatAmount, request.PaidNow);

        // A no-op update takes the order's row lock, so two receipts against one order run
        // one after the other; the order is then read again under that lock and re-checked.
        PurchaseOrder? lockingOrder = null;
        if (poId is { } lockedPoId)
        {
            // Setting ModifiedAt to itself changes nothing, but the update still takes the row
            // lock, which is held until commit.
            await _db.PurchaseOrders
                .Where(p => p.Id == lockedPoId && p.TenantId == _tenant.TenantId)
                .ExecuteUpdateAsync(p => p.SetProperty(x => x.ModifiedAt, x => x.ModifiedAt), ct);

            // Tracked this time, so the received quantities updated on its lines are saved with
            // the invoice.
            lockingOrder = await LoadPurchaseOrderAsync(lockedPoId, tracked: true, ct);

            EnsureReceivable(
                lockingOrder,
                supplier.Id,
                request.BranchId,
                store,
                await StoreNameAsync(lockingOrder.StoreId, ct));
        }

        _db.PurchaseInvoices.Add(invoice);

        foreach (var line in invoice.Lines)
        {
            // A line whose item or unit is missing in this tenant aborts the whole post, and the
            // transaction rolls back everything already received.
            var found = items.TryGetValue(line.InventoryItemId, out var i);
            var item = found ? i : null;
            if (item is null)
                throw new NotFoundException(nameof(InventoryItem), line.InventoryItemId);

            var hasUom = units.TryGetValue(line.UomId, out var uo);
            var uom = hasUom ? uo : null;
            if (uom is null)
                throw new NotFoundException(nameof(UnitOfMeasurement), line.UomId);

            // Base-unit conversion needs both factors. For example, 2 cartons of factor 12 into a
            // base unit of factor 1 gives 24 base units.
            var hasBaseUom = units.TryGetValue(item.BaseUomId, out var bu);
            var baseUom = hasBaseUom ? bu : null;
            if (baseUom is null)
                throw new NotFoundException("BaseUnitOfMeasurement", item.BaseUomId);

            if (lockingOrder is not null && line.PurchaseOrderLineId is { } poLineId)
            {
                var poLine = lockingOrder.Lines.FirstOrDefault(l => l.Id == poLineId)
                    ?? throw new DomainException(
                        "PURCHASE_INVOICE_PO_LINE_MISMATCH",
                        "This line is not on the purchase order.");

                if (poLine.InventoryItemId != item.Id || poLine.UomId != uom.Id)
                    throw new DomainException(
                        "PURCHASE_INVOICE_PO_LINE_MISMATCH",
                        "A line received against a purchase order must be that line's item, in that line's unit.");

                // Only the ordered quantity counts against the order; the bonus is free
                // stock the supplier added on top.
                poLine.ReceiveQuantity(line.Quantity);
            }

            // Stock receives ordered plus bonus. For example, 10 bought with 2 free puts 12 on the
            // shelf, while the order counts 10.
            await StockReceipt.ReceiveAsync(_db, _tenant.TenantId, _tenant.UserId,
                new StockReceiptLine(item, uom, baseUom, store,
                    line.Quantity + line.BonusQuantity, line.UnitCost, line.BatchNumber, line.ExpiryDate, line.SerialNumberList,
                    ReferenceType: "PurchaseInvoice", ReferenceId: invoice.Id, Reason: invoice.Number), ct);

            // The received quantity in base units, bonus included, is recorded on the line.
            line.RecordReceivedBase(InventoryCalculations.ToBaseQuantity(line.Quantity + line.BonusQuantity, uom.ConversionFactor, baseUom.ConversionFactor));
        }

        // Once at the end rather than per line.
        lockingOrder?.UpdateReceiveStatus();

        // Held for the single AppendAsync below — the net obligation and any payment
        // made now.
        var ledgerEntries = new List<SupplierLedgerEntry>();

        // Amounts go to piasters before comparing, so a net total that rounds to zero writes no
        // purchase entry.
        var netPiasters = Piasters.From(invoice.NetTotal);
        if (netPiasters > 0)
        {
            ledgerEntries.Add(new SupplierLedgerEntry(
                "Purchase", netPiasters, DocumentType: "PurchaseInvoice", DocumentId: invoice.Id,
                SupplierReference: supplierNumber));
        }

        // Paid at once: its own ledger entry, and for a drawer the cash out of it.
        // Any other payment method leaves the drawer alone.
        if (payingNow)
        {
            // Taken from the invoice's recomputed PaidNow, not from the request. The ledger and
            // the drawer then agree with the stored invoice.
            var paidNow = Piasters.From(invoice.PaidNow);
            CashMovement? cashMovement = null;

            if (payFromDrawer)
            {
                // Read untracked. The movement is added to the set explicitly because the shift
                // itself is not saved.
                Shift shift = await _db.Shifts.AsNoTracking().FirstAsync(s => s.Id == shiftId, ct);
                cashMovement = shift.AddCashMovement("CashOut", Piasters.ToEgp(paidNow),
                    SupplierPaymentMethods.CashOutReason(supplier, invoice.Number),
                    _tenant.UserId, _tenant.TerminalId);
                _db.CashMovements.Add(cashMovement);
            }

            ledgerEntries.Add(new SupplierLedgerEntry(
                "Payment", -paidNow, DocumentType: "PurchaseInvoice", DocumentId: invoice.Id,
                SupplierReference: request.PaymentReference, PaymentSource: request.PaymentSource,
                PaymentMethodId: paymentMethod?.Id, ShiftId: shiftId, CashMovementId: cashMovement?.Id));
        }

        // Nothing is appended when neither a net total nor a payment exists, for example an
        // invoice of only bonus stock.
        if (ledgerEntries.Count > 0)
            await SupplierLedger.AppendAsync(
                _db, _tenant.TenantId, supplier.Id, request.BranchId, _tenant.UserId, now, ledgerEntries, ct);

        // Save comes before commit. If the save fails, the transaction is disposed uncommitted and
        // the DbUpdateException reaches the retry loop.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        _logger.LogInformation("Purchase invoice {Number} posted for supplier {SupplierId}: net {Net}, paid {Paid}",
            invoice.Number, supplier.Id, invoice.NetTotal, invoice.PaidNow);

        // Read after commit, so the response shows the invoice exactly as a later replay would
        // return it.
        return await PurchaseInvoiceReader.ReadAsync(_db, _tenant.TenantId, businessCalendar.IanaZoneId(), invoice.Id, ct);
    }

    /// <summary>
    /// The order must belong to this supplier and branch, receive into this store, be
    /// approved and not yet closed or cancelled.
    /// </summary>
    private static void EnsureReceivable(
        PurchaseOrder po, Guid supplierId, Guid branchId, StoreRef store, string? poStoreName)
    {
        if (po.SupplierId != supplierId || po.BranchId != branchId)
            throw new DomainException("PURCHASE_INVOICE_PO_MISMATCH", "This purchase order belongs to another supplier or branch.");

        if (po.StoreId != store.StoreId)
            throw new DomainException(
                "PURCHASE_INVOICE_STORE_MISMATCH",
                $"This purchase order is received into store {poStoreName ?? string.Empty}.")
            {
                Details = new { purchaseOrderStore = poStoreName ?? string.Empty }
            };

        // Statuses are compared as plain strings. Any status other than these three passes.
        if (po.Status == "Draft")
            throw new DomainException("PO_NOT_APPROVED", "Purchase order must be approved before receiving.");

        if (po.Status is "Closed" or "Cancelled")
            throw new DomainException("PO_CLOSED_OR_CANCELLED", "Cannot receive against a closed or cancelled purchase order.");
    }

    /// <summary>
    /// A store's name, for the refusal message.
    /// </summary>
    private Task<string?> StoreNameAsync(Guid storeId, CancellationToken ct)
        => _db.Stores.AsNoTracking()
            .Where(s => s.Id == storeId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// The aggregate with its lines — the receive path reads and updates the lines
    /// themselves. Tenant-filtered.
    /// </summary>
    private async Task<PurchaseOrder> LoadPurchaseOrderAsync(Guid poId, bool tracked, CancellationToken ct)
    {
        IQueryable<PurchaseOrder> query = _db.PurchaseOrders.Include(p => p.Lines);
        if (!tracked)
            query = query.AsNoTracking();
        // AsNoTracking is optional so the same loader serves the lock-free pre-check and the
        // tracked, locked read.
        return await query.FirstOrDefaultAsync(
                p => p.Id == poId && p.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(PurchaseOrder), poId);
    }

    private async Task<string> NextNumberAsync(BusinessCalendar businessCalendar, CancellationToken ct)
    {
        // The date is the business calendar's today, not the UTC date. Invoices posted near
        // midnight get the local day in their number.
        var prefix = $"PI-{businessCalendar.Today().ToString("yyyyMMdd", CultureInfo.InvariantCulture)}-";

        var todays = await _db.PurchaseInvoices
            .Where(p => p.TenantId == _tenant.TenantId && p.Number.StartsWith(prefix))
            .CountAsync(ct);

        return $"{prefix}{todays + 1:D4}";
    }

    /// <summary>A calendar date, not a moment — kept at midnight UTC so it serialises plainly.</summary>
    private static DateTime? AsCalendarDate(DateTime? value)
        => value is { } d ? DateTime.SpecifyKind(d.Date, DateTimeKind.Utc) : null;
}
