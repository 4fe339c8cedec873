/*
 * Looks up the most recent positive unit cost recorded by a Receive stock movement for one
 * inventory item and unit of measure in a single store. The store comes from the request or, when
 * the request has none, from StoreDirectory's selling store for the tenant and branch. When no
 * store is found, or no movement matches, both fields of the result are null.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Queries;

/// <summary>
/// Handles the query without permission markers of its own; any feature or permission check rests
/// on the query type.
/// </summary>
public class GetLastReceiveCostQueryHandler : IRequestHandler<GetLastReceiveCostQuery, LastReceiveCostDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public GetLastReceiveCostQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    /// <summary>
    /// Ties on CreatedAt are broken by the higher Id, so two receipts stamped at the same instant
    /// still give a repeatable result.
    /// </summary>
    public async Task<LastReceiveCostDto> Handle(GetLastReceiveCostQuery request, CancellationToken ct)
    {
        var storeId = request.StoreId
            ?? await StoreDirectory.SellingStoreIdAsync(_db, _tenant.TenantId, request.BranchId, ct);
        if (storeId == null)
            return new LastReceiveCostDto(null, null);

        // Only Receive rows carry the true unit cost; customer returns are
        // excluded. Rows with a null ReferenceType are kept explicitly.
        var last = await _db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == _tenant.TenantId
                     && m.InventoryItemId == request.InventoryItemId
                     && m.StoreId == storeId!.Value
                     && m.UomId == request.UomId
                     && m.Type == "Receive"
                     && (m.ReferenceType == null || m.ReferenceType != "CustomerReturn")
                     && m.CostPerUnit > 0)
            .OrderByDescending(m => m.CreatedAt)
            .ThenByDescending(m => m.Id)
            .Select(m => new { m.CostPerUnit, m.CreatedAt })
            .FirstOrDefaultAsync(ct);

        // Cost and date always come from the same movement row.
        return last == null
            ? new LastReceiveCostDto(null, null)
            : new LastReceiveCostDto(last.CostPerUnit, last.CreatedAt);
    }
}
