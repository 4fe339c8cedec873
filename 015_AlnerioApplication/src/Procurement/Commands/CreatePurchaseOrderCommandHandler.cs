/*
 * Creates a purchase order for the current tenant after checking that the supplier is active and
 * belongs to the tenant, that the branch belongs to it, and that any number the caller supplied is
 * not already used. The domain aggregate builds the header and its lines, and one SaveChangesAsync
 * call saves them. When the number was generated rather than typed, a failed save clears the
 * change tracker and the loop builds a fresh order with a newly computed number, up to five times.
 * After a successful save, the aggregate becomes a DTO, with supplier, item, unit and store names
 * looked up read-only.
 */
using System.Globalization;
using System.Linq;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

// ========================================================================
// CREATE PURCHASE ORDER
// ========================================================================

public class CreatePurchaseOrderCommandHandler
    : IRequestHandler<CreatePurchaseOrderCommand, PurchaseOrderDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<CreatePurchaseOrderCommandHandler> _logger;

    public CreatePurchaseOrderCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<CreatePurchaseOrderCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    public async Task<PurchaseOrderDto> Handle(CreatePurchaseOrderCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Creating purchase order {PoNumber} for tenant {TenantId}",
            request.PoNumber ?? "(auto)", _tenant.TenantId);

        var supplierExists = await _db.Suppliers
            .AnyAsync(s => s.Id == request.SupplierId
                && s.TenantId == _tenant.TenantId
                && s.IsActive, ct);
        // An inactive supplier, or one from another tenant, raises the same NotFoundException as a
        // missing id.
        if (!supplierExists)
            throw new NotFoundException(nameof(Supplier), request.SupplierId);

        var branchExists = await _db.Branches
            .AnyAsync(b => b.Id == request.BranchId && b.TenantId == _tenant.TenantId, ct);
        if (!branchExists)
            throw new NotFoundException("Branch", request.BranchId);

        // Resolve the receiving store once, up front.
        StoreRef storeRef = await StoreDirectory.ResolveAsync(
            _db, _tenant.TenantId, request.BranchId, request.StoreId, ct);

        // A blank or whitespace-only number counts as absent, so the order is auto-numbered;
        // otherwise surrounding spaces are dropped before the duplicate check and storage.
        var typed = string.IsNullOrWhiteSpace(request.PoNumber)
            ? null
            : request.PoNumber.Trim();

        // Only typed numbers are pre-checked here; generated numbers rely on the save-and-retry
        // loop below.
        if (typed is not null)
        {
            var dup = await _db.PurchaseOrders
                .AnyAsync(po => po.TenantId == _tenant.TenantId && po.PoNumber == typed, ct);
            if (dup)
                throw new DomainException(
                    "PO_NUMBER_DUPLICATE",
                    $"Purchase order number '{typed}' already exists.")
                { Details = new[] { typed } };
        }

        // An expected delivery date without a kind is taken as UTC.
        DateTime? expectedDelivery = request.ExpectedDeliveryDate;
        // Local and Utc values pass through unchanged; only Unspecified is relabelled, and the
        // clock time is not shifted.
        if (expectedDelivery.HasValue && expectedDelivery.Value.Kind == DateTimeKind.Unspecified)
            expectedDelivery = DateTime.SpecifyKind(expectedDelivery.Value, DateTimeKind.Utc);

        // Fetched once, so every numbering attempt uses the same calendar.
        BusinessCalendar businessCalendar = await _calendar.GetAsync(ct);

        const int maxNumberingAttempts = 5;
        // The loop has no condition. It ends by returning after a save, or by throwing, either at
        // the attempt limit or because the catch filter lets a typed number's DbUpdateException
        // propagate.
        for (var numberingAttempt = 1; ; numberingAttempt++)
        {
            Guid tenantId = _tenant.TenantId;
            // A typed number is reused unchanged on every pass; each auto-numbered attempt
            // recounts, so an order saved elsewhere in between raises the suffix.
            string poNumber = typed ?? await NextNumberAsync(businessCalendar, ct);
            var po = PurchaseOrder.Create(
                tenantId,
                poNumber,
                request.SupplierId,
                storeRef,
                _tenant.UserId,
                expectedDelivery,
                request.Notes);

            // A null or empty line list leaves a header-only order.
            if (request.Lines is { Count: > 0 })
            {
                foreach (var l in request.Lines)
                    po.AddLine(l.InventoryItemId, l.Quantity, l.UomId, l.UnitCost);
            }

            _db.PurchaseOrders.Add(po);
            try
            {
                await _db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException ex) when (typed is null)
            {
                // Duplicate key. The header and its lines belong to this context's
                // change tracker; clear it before the retry or the lines collide with
                // themselves.
                _db.ChangeTracker.Clear();

                // Attempts one to four retry; on the fifth failure the exception built by
                // DocumentNumberRetry.Exhausted is thrown.
                if (numberingAttempt >= maxNumberingAttempts)
                    throw DocumentNumberRetry.Exhausted(_logger, ex, "Purchase order");

                _logger.LogWarning(
                    "Purchase order number collided; numbering again (attempt {Attempt})",
                    numberingAttempt);
                continue;
            }

            return await BuildDto(po, ct);
        }
    }

    /// <summary>Next free PO number in the active business tenant's local today.</summary>
    private async Task<string> NextNumberAsync(BusinessCalendar businessCalendar, CancellationToken ct)
    {
        // Invariant culture keeps the date digits the same whatever the thread culture.
        var prefix = $"PO-{businessCalendar.Today().ToString("yyyyMMdd", CultureInfo.InvariantCulture)}-";
        var countToday = await _db.PurchaseOrders
            .CountAsync(p => p.TenantId == _tenant.TenantId
                && p.PoNumber.StartsWith(prefix), ct);
        // Example: with three matching orders already saved, countToday is 3 and the number ends
        // in -0004. D4 pads to at least four digits, so a count of 9999 gives the five-digit
        // suffix 10000.
        return $"{prefix}{(countToday + 1):D4}";
    }

    private async Task<PurchaseOrderDto> BuildDto(PurchaseOrder po, CancellationToken ct)
    {
        var supplier = await _db.Suppliers
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == po.SupplierId, ct);

        // Ids are de-duplicated so each item and each unit is fetched once, however many lines
        // repeat it.
        var itemIds = po.Lines.Select(l => l.InventoryItemId).Distinct().ToList();
        var itemNames = await _db.InventoryItems
            .AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.NameAr, i.NameEn })
            .ToDictionaryAsync(i => i.Id, i => (i.NameAr, i.NameEn), ct);

        var uomIds = po.Lines.Select(l => l.UomId).Distinct().ToList();
        var uomNames = await _db.UnitsOfMeasurement
            .AsNoTracking()
            .Where(u => uomIds.Contains(u.Id))
            .Select(u => new { u.Id, u.Name })
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);

        var lines = po.Lines.Select(l =>
        {
            // A missing item leaves names as the default tuple, giving null Arabic and English
            // names; a missing unit gives a null unit name.
            itemNames.TryGetValue(l.InventoryItemId, out var names);
            uomNames.TryGetValue(l.UomId, out var uomName);
            return new PurchaseOrderLineDto(
                l.Id, l.InventoryItemId, names.NameAr, names.NameEn,
                l.QuantityOrdered, l.QuantityReceived,
                l.UomId, uomName,
                l.UnitCost, l.QuantityOrdered * l.UnitCost,
                l.LineNumber, l.Status);
        }).ToList();

        // Each line total is quantity ordered times unit cost, and the order total is their sum,
        // so a header-only order totals zero.
        var totalAmount = lines.Sum(l => l.LineTotal);

        // A store that cannot be found yields an empty name rather than null.
        var storeName = await _db.Stores
            .AsNoTracking()
            .Where(s => s.Id == po.StoreId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(ct) ?? "";

        // A supplier that cannot be found gives null supplier names instead of an exception.
        return new PurchaseOrderDto(
            po.Id, po.PoNumber, po.SupplierId,
            supplier?.NameAr, supplier?.NameEn,
            po.BranchId, po.Status, po.OrderDate, po.ExpectedDeliveryDate,
            po.Notes, totalAmount, po.CreatedAt, lines, po.StoreId, storeName);
    }
}
