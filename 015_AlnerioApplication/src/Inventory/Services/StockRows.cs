using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Services;

/// <summary>A stock snapshot row together with its item, store and branch identity.</summary>
public sealed class StockRow
{
    public required BranchStock Stock { get; init; }
    public required InventoryItem Item { get; init; }
    public required Store Store { get; init; }
    public required BranchEntity Branch { get; init; }
}

/// <summary>Shared read path for branch-stock snapshots, used by the query service and paginated grids.</summary>
public static class StockRows
{
    /// <summary>
    /// Tenant-scoped stock snapshots joined to their item, store and branch, optionally filtered
    /// by branch and/or store. Filtering applies before the joins, so grid totals reflect the
    /// whole filtered result set rather than the loaded page.
    /// </summary>
    public static IQueryable<StockRow> Base(ITenantDbContext db, Guid tenantId, Guid? branchId, Guid? storeId,
        bool activeStoresOnly = false, bool includeNonStocking = true)
    {
        // No tracking: these rows are read-only, and modifying them would not be saved.
        var stocks = db.BranchStocks.AsNoTracking().Where(bs => bs.TenantId == tenantId);
        // Filters are applied to the snapshot before joining, so counts and totals cover the whole
        // filtered set.
        if (branchId.HasValue) stocks = stocks.Where(bs => bs.BranchId == branchId.Value);
        if (storeId.HasValue) stocks = stocks.Where(bs => bs.StoreId == storeId.Value);

        // Inner joins drop any stock row whose item, store or branch is missing.
        var rows = stocks
            .Join(db.InventoryItems.AsNoTracking(), bs => bs.InventoryItemId, i => i.Id,
                (bs, i) => new { bs, i })
            .Join(db.Stores.AsNoTracking(), x => x.bs.StoreId, s => s.Id,
                (x, s) => new { x.bs, x.i, s })
            // Stock is branch-level; the store just locates where the physical product sits, and the branch is its own row.
            .Join(db.Branches.AsNoTracking(), x => x.bs.BranchId, b => b.Id,
                (x, b) => new StockRow { Stock = x.bs, Item = x.i, Store = x.s, Branch = b });

        // Both the store and its branch must be active; an inactive branch hides all its stores.
        if (activeStoresOnly)
            rows = rows.Where(x => x.Store.IsActive && x.Branch.IsActive);

        // Non-stocked and service items hold no stock of their own.
        if (!includeNonStocking)
            rows = rows.Where(x => x.Item.ItemType != InventoryItemTypes.NonStocked
                                   && x.Item.ItemType != InventoryItemTypes.Service);

        return rows;
    }
}
