using System.Globalization;
using global::Alnerio.Application.Common.Audit;
using global::Alnerio.Application.Common.Exceptions;
using global::Alnerio.Application.Common.Interfaces;
using global::Alnerio.Application.Common.Time;
using global::Alnerio.Application.Inventory.Services;
using global::Alnerio.Application.Inventory.Stores;
using global::Alnerio.Application.Procurement.DTOs;
using global::Alnerio.Domain.Common;
using global::Alnerio.Domain.Common.SharedKernel;
using global::Alnerio.Domain.Inventory;
using global::Alnerio.Domain.Inventory.Aggregates;
using global::Alnerio.Domain.Inventory.Entities;
using global::Alnerio.Domain.Procurement.Aggregates;
using global::Alnerio.Domain.Procurement.Entities;
using global::Alnerio.Domain.Procurement.Services;
using global::Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Returns;

public sealed partial class PostSupplierReturnCommandHandler : IRequestHandler<PostSupplierReturnCommand, SupplierReturnDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<PostSupplierReturnCommandHandler> _logger;
    private readonly IAuditOutcome _audit;

    public PostSupplierReturnCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, IBusinessCalendarProvider calendar, ILogger<PostSupplierReturnCommandHandler> logger, IAuditOutcome audit)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
        _audit = audit;
    }

    public async Task<SupplierReturnDto> Handle(PostSupplierReturnCommand request, CancellationToken ct)
    {
        // A key already used here wins before anything else is checked against the request,
        // because a replay must not depend on the register that was next open.
        var replayStoreId = await ReplayStoreIdAsync(request, ct);
        // replayStoreId is Guid.Empty when there is no key or no store could be found. Then the
        // older hash cannot match any stored row.
        var replayedId = await ExistingByKeyAsync(request, replayStoreId, ct);
        if (replayedId is { } keyedId)
        {
            _audit.Replayed();
            return await ReadAsync(keyedId, ct);
        }

        // Refunding takes money out of the drawer, so it is its own grant, stated before any
        // stock moves. Crediting the supplier needs none.
        if (Piasters.From(request.RefundNow) > 0 && !_tenant.HasPermission("suppliers:pay"))
            throw new ForbiddenException("Permission 'suppliers:pay' is required to take a refund from a supplier.");

        // An explicit store wins; otherwise the invoice's store is used before the directory picks
        // one.
        var store = await StoreDirectory.ResolveAsync(_db, _tenant.TenantId, request.BranchId,
            request.StoreId ?? await InvoiceStoreIdAsync(request, ct), ct);
        // The hash takes the resolved store, so one request resolved to another store is a
        // different request.
        var hash = SupplierReturnRequestHash.Compute(request, store.StoreId);

        // Each attempt runs the whole post again, so the number and the stock rows are re-read
        // against what the winning writer committed.
        for (var attempt = 1; ; attempt++)
            try
            {
                return await PostOnceAsync(request, hash, store, ct);
            }
            catch (DbUpdateException ex)
            {
                // Drops whatever the failed save left tracked, so the re-check and the next
                // attempt start clean instead of saving the same rows again.
                _db.ChangeTracker.Clear();
                // A collision may come from a concurrent post with the same key. That row is
                // returned before the failure is counted as a numbering clash.
                if (await ExistingByKeyAsync(request, store.StoreId, ct) is { } id)
                {
                    _audit.Replayed();
                    return await ReadAsync(id, ct);
                }
                // Five attempts in all; after that the failure is raised instead of retried.
                if (attempt >= 5) throw DocumentNumberRetry.Exhausted(_logger, ex, "Supplier return");
                _logger.LogWarning("Supplier return post collided (number, stock row or unique index); retrying (attempt {Attempt})", attempt);
            }
            catch (Alnerio.Domain.Common.DomainException) when (request.IdempotencyKey is not null)
            {
                // A concurrent retry can win before the drawer or the invoice is checked; a
                // domain rule then fails either because of that re-check or because the race's
                // own effect made the post invalid. The winner is already there to return.
                _db.ChangeTracker.Clear();
                // Only requests with a key get here; without one the domain error is always
                // rethrown unchanged.
                if (await ExistingByKeyAsync(request, store.StoreId, ct) is { } id)
                {
                    _audit.Replayed();
                    return await ReadAsync(id, ct);
                }
                throw;
            }
    }

    // A return is replayed by its key; a key reused for a different request is refused.
    private async Task<Guid?> ExistingByKeyAsync(PostSupplierReturnCommand request, Guid storeId, CancellationToken ct)
    {
        if (request.IdempotencyKey is null) return null;
        var keyed = await _db.SupplierReturns.AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId && r.IdempotencyKey == request.IdempotencyKey)
            .Select(r => new { r.Id, r.Number, r.RequestHash, r.StoreId })
            .FirstOrDefaultAsync(ct);
        if (keyed is null) return null;

        // Without a store on the request the hash is taken against the keyed row's own store.
        // A row stored under the older hash still replays when it was posted in the same store.
        var hashStoreId = request.StoreId is null ? keyed.StoreId : storeId;
        // A replay must match the hash computed against the resolved store. The older hash has no
        // store in it, so it counts only when the keyed row's store is the same as this one.
        if (!(keyed.RequestHash == SupplierReturnRequestHash.Compute(request, hashStoreId)
              || (keyed.StoreId == storeId && keyed.RequestHash == SupplierReturnRequestHash.ComputeV1(request))))
            throw IdempotencyKeyReused.For("supplier return", keyed.Id, keyed.Number, "supplier");
        return keyed.Id;
    }

    private async Task<Guid> ReplayStoreIdAsync(PostSupplierReturnCommand request, CancellationToken ct)
    {
        // Without a key nothing can replay, so no store lookup is spent.
        if (request.IdempotencyKey is null) return Guid.Empty;
        var storeId = request.StoreId ?? await InvoiceStoreIdAsync(request, ct);
        // Last fallback is the branch's first selling store; if there is none, Guid.Empty.
        return storeId ?? await _db.Stores.AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId && s.BranchId == request.BranchId && s.IsSellingStore)
            .Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct) ?? Guid.Empty;
    }

    /// <summary>
    /// Null when the request names no invoice, or when the invoice is not in this tenant and
    /// branch.
    /// </summary>
    private async Task<Guid?> InvoiceStoreIdAsync(PostSupplierReturnCommand request, CancellationToken ct) =>
        request.PurchaseInvoiceId is not { } invoiceId ? null
        : await _db.PurchaseInvoices.AsNoTracking()
            .Where(p => p.Id == invoiceId && p.TenantId == _tenant.TenantId && p.BranchId == request.BranchId)
            .Select(p => (Guid?)p.StoreId)
            .FirstOrDefaultAsync(ct);

    private async Task<SupplierReturnDto> ReadAsync(Guid id, CancellationToken ct) =>
        await SupplierReturnReader.ReadAsync(_db, _tenant.TenantId, (await _calendar.GetAsync(ct)).IanaZoneId(), id, ct);

    // Owns every unit conversion once, so everything that checks a cap reads base units.
    private static ResolvedLine Resolve(SupplierReturnLineInput input,
        IReadOnlyDictionary<Guid, InventoryItem> items, IReadOnlyDictionary<Guid, UnitOfMeasurement> units,
        PurchaseInvoice? invoice)
    {
        if (!items.TryGetValue(input.InventoryItemId, out var item))
            throw new NotFoundException("InventoryItem", input.InventoryItemId);
        if (!units.TryGetValue(input.UomId, out var uom))
            throw new NotFoundException("UnitOfMeasurement", input.UomId);
        if (!units.TryGetValue(item.BaseUomId, out var baseUom))
            throw new NotFoundException("BaseUnitOfMeasurement", item.BaseUomId);
        // The unit and the item's base unit must be in one group, or the conversion below has no
        // meaning.
        InventoryCalculations.ValidateUomGroup(uom.GroupName, baseUom.GroupName);
        // A serial item is returned one unit per serial, so its unit must convert like the
        // base unit; a package is refused here.
        if (item.TrackingMode == "Serial" && uom.ConversionFactor != baseUom.ConversionFactor)
            throw new DomainException("SERIAL_ITEM_REQUIRES_BASE_UNIT",
                "A serial-tracked item is returned one unit per serial: use a unit of one piece.");
        // This is the only conversion to base units. Caps and stock compare this value, never the
        // entered quantity.
        var baseQuantity = SupplierReturnMath.BaseQuantity(input.Quantity, uom.ConversionFactor, baseUom.ConversionFactor);

        PurchaseInvoiceLine? invoiceLine = null;
        if (invoice is not null)
        {
            // When an invoice is given, every line must name one of its lines. Lines not on it are
            // refused rather than taken as free returns.
            invoiceLine = invoice.Lines.FirstOrDefault(l => l.Id == input.PurchaseInvoiceLineId)
                          ?? throw new DomainException("SUPPLIER_RETURN_LINE_MISMATCH", "This line is not on the invoice.");
            if (invoiceLine.InventoryItemId != item.Id)
                throw new DomainException("SUPPLIER_RETURN_LINE_MISMATCH", "A line returned from an invoice must be that invoice line's item.");
        }

        return new ResolvedLine(input, item, uom, baseUom, baseQuantity, invoiceLine);
    }

    // Per invoice line, what is asked now may not exceed what was received less what was
    // already returned. Each line carries the state it changes on the invoice row, so the
    // read and the write are one computation rather than two that have to agree.
    private static Dictionary<Guid, InvoiceLineState> EnforceCaps(
        IReadOnlyList<ResolvedLine> lines, InvoiceReturned returned,
        IReadOnlyDictionary<Guid, InventoryItem> items, IReadOnlyDictionary<Guid, UnitOfMeasurement> units)
    {
        var states = new Dictionary<Guid, InvoiceLineState>();
        // Every line passed here must carry an invoice line. Lines against the same invoice line
        // are summed first, so splitting a quantity over several lines cannot pass the cap.
        foreach (var group in lines.GroupBy(l => l.InvoiceLine!.Id))
        {
            var invoiceLine = group.First().InvoiceLine!;
            var received = ReceivedBase(invoiceLine, items, units);
            var before = returned.For(invoiceLine.Id);
            var remaining = SupplierReturnMath.RemainingBase(received, before.BaseQuantity);
            // The sum is rounded once, the same way as the remainder, so equal amounts are not
            // refused over a rounding difference.
            var asked = SupplierReturnMath.RoundBase(group.Sum(l => l.BaseQuantity));
            if (asked > remaining)
            {
                // The error states the remainder in the unit the invoice line was bought in.
                var unit = units[invoiceLine.UomId];
                var baseUnit = group.First().BaseUom;
                // Base units are turned back into the line's unit. For example, 24 remaining with
                // a base factor of 1 and a line factor of 12 reads as 2.
                var remainingInUnit = SupplierReturnMath.RoundBase(remaining * baseUnit.ConversionFactor / unit.ConversionFactor);
                throw new DomainException("SUPPLIER_RETURN_EXCEEDS_INVOICE",
                    $"Invoice line {invoiceLine.LineNumber} has only {remainingInUnit} left to return.")
                {
                    Details = new { lineNumber = invoiceLine.LineNumber, remainingInLineUnit = remainingInUnit }
                };
            }
            // Paid is measured against quantity and bonus, so the bonus share of what was received
            // is kept apart from what was charged.
            var paid = SupplierReturnMath.PaidBase(received, invoiceLine.Quantity, invoiceLine.BonusQuantity);
            states[invoiceLine.Id] = new InvoiceLineState(invoiceLine, received, paid, before);
        }
        return states;
    }

    // The base units an invoice line brought in, the denominator every cap is measured against.
    private static decimal ReceivedBase(PurchaseInvoiceLine line,
        IReadOnlyDictionary<Guid, InventoryItem> items, IReadOnlyDictionary<Guid, UnitOfMeasurement> units)
    {
        // The base units the stock movement recorded are read as recorded, never recomputed.
        if (line.ReceivedBaseQuantity is { } recorded) return SupplierReturnMath.RoundBase(recorded);

        // A line without a recorded quantity is recovered from its quantity, bonus and factors.
        var uom = units[line.UomId];
        // The base unit comes from the item, so both lookups must have been loaded for every
        // invoice line item.
        var baseUom = units[items[line.InventoryItemId].BaseUomId];
        return SupplierReturnMath.ReceivedBase(null, line.Quantity, line.BonusQuantity,
            uom.ConversionFactor, baseUom.ConversionFactor);
    }

    // Keeps only the calendar date of a value, marked as UTC.
    private static DateTime? AsCalendarDate(DateTime? value) =>
        value is { } date ? DateTime.SpecifyKind(date.Date, DateTimeKind.Utc) : null;

    // Numbers are business days: a return posts under the day the business calendar reports.
    private async Task<string> NextNumberAsync(BusinessCalendar businessCalendar, CancellationToken ct)
    {
        // The prefix uses invariant culture, so the date digits do not change with the server
        // locale.
        var prefix = $"SR-{businessCalendar.Today().ToString("yyyyMMdd", CultureInfo.InvariantCulture)}-";
        // This counts returns already posted under the day's prefix. Two posts at once can get the
        // same count; the unique number then fails the save and the loop above retries.
        var count = await _db.SupplierReturns.CountAsync(r => r.TenantId == _tenant.TenantId && r.Number.StartsWith(prefix), ct);
        // With three returns already under the prefix, the next number ends in 0004.
        return $"{prefix}{count + 1:D4}";
    }

    private sealed record ResolvedLine(SupplierReturnLineInput Input, InventoryItem Item, UnitOfMeasurement Uom, UnitOfMeasurement BaseUom, decimal BaseQuantity, PurchaseInvoiceLine? InvoiceLine);

    // Everything the return does to an invoice line, read now so neither the cap nor the
    // statement needs a second pass over the returns: the stock received, the base units
    // already returned before this batch, and the presets those returns charged at.
    private sealed class InvoiceLineState(PurchaseInvoiceLine line, decimal received, decimal paid, InvoiceLineReturned before)
    {
        public PurchaseInvoiceLine Line { get; } = line;
        public decimal Received { get; } = received;
        public decimal Paid { get; } = paid;
        /// <summary>
        /// Settable so later steps in the same batch can advance the before-state without reading
        /// the returns again.
        /// </summary>
        public decimal BaseBefore { get; set; } = before.BaseQuantity;
        public decimal NetBefore { get; set; } = before.Net;
        public HashSet<string> PresetsBefore { get; } = new(before.Presets);
        /// <summary>
        /// True when no earlier return charged a preset, because All holds on an empty set.
        /// </summary>
        public bool EarlierAllBy(string preset) => PresetsBefore.All(p => p == preset);
    }
}
