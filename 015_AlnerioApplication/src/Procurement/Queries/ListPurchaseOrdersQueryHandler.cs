/*
 * Returns one page of a tenant's purchase orders, newest first, each with its lines and with
 * supplier, item, unit and store names filled in. Optional status and supplier filters narrow the
 * query, the matching rows are counted, and then one page is fetched. Names are then read in bulk,
 * one query per kind of name for the IDs on that page, and joined in memory.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Queries;

public class ListPurchaseOrdersQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<ListPurchaseOrdersQueryHandler> logger)
    : IRequestHandler<ListPurchaseOrdersQuery, PagedResult<PurchaseOrderDto>>
{
    public async Task<PagedResult<PurchaseOrderDto>> Handle(ListPurchaseOrdersQuery request, CancellationToken ct)
    {
        logger.LogInformation("Listing purchase orders for tenant {TenantId}", tenant.TenantId);

        // Every later filter narrows this tenant-scoped, read-only query, so no other tenant's
        // orders can reach the count or the page.
        var query = db.PurchaseOrders.AsNoTracking()
            .Include(p => p.Lines)
            .Where(p => p.TenantId == tenant.TenantId);

        // A null, empty or whitespace-only status applies no status filter.
        if (!string.IsNullOrWhiteSpace(request.Status))
            query = query.Where(p => p.Status == request.Status);

        if (request.SupplierId.HasValue)
            query = query.Where(p => p.SupplierId == request.SupplierId.Value);

        // The count runs on the filtered query before paging, so it is the full number of matches
        // and not the size of the page.
        var total = await query.CountAsync(ct);
        // Page size is capped at 500; for example, page 3 with size 20 skips 40 rows and takes 20.
        var pageSize = Math.Min(request.PageSize, 500);
        var raw = await query.OrderByDescending(p => p.CreatedAt)
            .Skip((request.Page - 1) * pageSize).Take(pageSize).ToListAsync(ct);

        // Resolve supplier / item / uom / store names in bulk
        var supplierIds = raw.Select(p => p.SupplierId).Distinct().ToList();
        var supplierNames = await db.Suppliers.AsNoTracking()
            .Where(s => supplierIds.Contains(s.Id))
            .Select(s => new { s.Id, s.NameAr, s.NameEn })
            .ToDictionaryAsync(s => s.Id, s => (s.NameAr, s.NameEn), ct);

        var itemIds = raw.SelectMany(p => p.Lines).Select(l => l.InventoryItemId).Distinct().ToList();
        // Item and unit queries are skipped when the page has no lines, while supplier and store
        // names are always queried.
        var itemNames = itemIds.Count > 0
            ? await db.InventoryItems.AsNoTracking()
                .Where(i => itemIds.Contains(i.Id))
                .Select(i => new { i.Id, i.NameAr, i.NameEn })
                .ToDictionaryAsync(i => i.Id, i => (i.NameAr, i.NameEn), ct)
            : new Dictionary<Guid, (string NameAr, string NameEn)>();

        var uomIds = raw.SelectMany(p => p.Lines).Select(l => l.UomId).Distinct().ToList();
        var uomNames = uomIds.Count > 0
            ? await db.UnitsOfMeasurement.AsNoTracking()
                .Where(u => uomIds.Contains(u.Id))
                .Select(u => new { u.Id, u.Name })
                .ToDictionaryAsync(u => u.Id, u => u.Name, ct)
            : new Dictionary<Guid, string>();

        var storeIds = raw.Select(p => p.StoreId).Distinct().ToList();
        var storeNames = await db.Stores.AsNoTracking()
            .Where(s => storeIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var items = raw.Select(po =>
        {
            // A missing supplier, item or unit leaves the default value, so its names come out
            // null.
            supplierNames.TryGetValue(po.SupplierId, out var sup);
            var lines = po.Lines.Select(l =>
            {
                itemNames.TryGetValue(l.InventoryItemId, out var item);
                uomNames.TryGetValue(l.UomId, out var uomName);
                return new PurchaseOrderLineDto(
                    l.Id, l.InventoryItemId,
                    item.NameAr,
                    item.NameEn,
                    l.QuantityOrdered, l.QuantityReceived,
                    l.UomId, uomName,
                    l.UnitCost,
                    l.QuantityOrdered * l.UnitCost,
                    l.LineNumber, l.Status);
            }).ToList();

            // The order total adds the line totals, for example 3 × 2.50 + 2 × 4.00 = 15.50; a
            // missing store name becomes an empty string.
            return new PurchaseOrderDto(
                po.Id, po.PoNumber,
                po.SupplierId, sup.NameAr, sup.NameEn,
                po.BranchId, po.Status,
                po.OrderDate, po.ExpectedDeliveryDate,
                po.Notes, lines.Sum(l => l.LineTotal),
                po.CreatedAt, lines,
                po.StoreId, storeNames.GetValueOrDefault(po.StoreId, ""));
        }).ToList();

        // The result carries the capped page size, not the requested one.
        return new PagedResult<PurchaseOrderDto>(items, total, request.Page, pageSize);
    }
}
