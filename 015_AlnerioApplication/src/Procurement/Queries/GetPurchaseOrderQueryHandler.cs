/*
 * Builds a read-only view of one purchase order for the current tenant. Handle loads the order and
 * its lines by both order id and tenant id, then runs separate queries for the supplier, item
 * names, unit-of-measure names and store name, keyed by ids taken from the order. Line totals and
 * the order total are computed in memory from the loaded lines.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Queries;

public class GetPurchaseOrderQueryHandler : IRequestHandler<GetPurchaseOrderQuery, PurchaseOrderDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetPurchaseOrderQueryHandler> _logger;

    public GetPurchaseOrderQueryHandler(
        ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<GetPurchaseOrderQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PurchaseOrderDto> Handle(GetPurchaseOrderQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting purchase order {PurchaseOrderId}", request.PurchaseOrderId);

        // Matching on the tenant id as well as the order id means an order from another tenant is
        // reported as not found rather than returned.
        var po = await _db.PurchaseOrders.AsNoTracking()
            .Include(p => p.Lines)
            .FirstOrDefaultAsync(p => p.Id == request.PurchaseOrderId && p.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Domain.Procurement.Aggregates.PurchaseOrder), request.PurchaseOrderId);

        // Get supplier name
        var supplier = await _db.Suppliers.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == po.SupplierId, ct);

        // Batch load all InventoryItem Ids referenced in lines (avoid N+1)
        var itemIds = po.Lines.Select(l => l.InventoryItemId).Distinct().ToList();
        // The distinct ids become a single Contains filter, and the results become dictionaries so
        // each line is resolved in memory.
        var itemNames = await _db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.NameAr, i.NameEn })
            .ToDictionaryAsync(i => i.Id, i => (i.NameAr, i.NameEn), ct);

        // Batch load all UoM Ids referenced in lines
        var uomIds = po.Lines.Select(l => l.UomId).Distinct().ToList();
        var uomNames = await _db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => uomIds.Contains(u.Id))
            .Select(u => new { u.Id, u.Name })
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);

        var lines = po.Lines.Select(l =>
        {
            // If an item or unit is absent from the lookups, TryGetValue leaves the default value,
            // so the line gets empty names instead of throwing.
            itemNames.TryGetValue(l.InventoryItemId, out var names);
            uomNames.TryGetValue(l.UomId, out var uomName);
            return new PurchaseOrderLineDto(
                l.Id,
                l.InventoryItemId,
                names.NameAr,
                names.NameEn,
                l.QuantityOrdered,
                l.QuantityReceived,
                l.UomId,
                uomName,
                l.UnitCost,
                l.QuantityOrdered * l.UnitCost,
                l.LineNumber,
                l.Status);
        }).ToList();

        // For example, lines of 4 at 2.50 and 1 at 10 give line totals of 10 and 10, so the total
        // is 20.
        var totalAmount = lines.Sum(l => l.LineTotal);

        // A missing store yields an empty string, while a missing supplier leaves both supplier
        // names null.
        var storeName = await _db.Stores.AsNoTracking()
            .Where(s => s.Id == po.StoreId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(ct) ?? "";

        return new PurchaseOrderDto(
            po.Id, po.PoNumber, po.SupplierId,
            supplier?.NameAr, supplier?.NameEn,
            po.BranchId, po.Status,
            po.OrderDate, po.ExpectedDeliveryDate, po.Notes,
            totalAmount, po.CreatedAt, lines, po.StoreId, storeName);
    }
}
