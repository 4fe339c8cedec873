/*
 * Repository for inventory items that adds a lookup by SKU to the operations inherited from
 * RepositoryBase.
 */
using Microsoft.EntityFrameworkCore;

using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;

namespace Alnerio.Infrastructure.Persistence.Repositories;

public class InventoryItemRepository : RepositoryBase<InventoryItem>, IInventoryItemRepository
{
    public InventoryItemRepository(TenantDbContext dbContext) : base(dbContext)
    {
    }

    public async Task<InventoryItem?> GetBySkuAsync(string sku, CancellationToken ct = default)
    {
        // Returns null when no item matches; with no ordering, duplicate SKUs yield whichever
        // matching row comes first.
        return await DbSet.FirstOrDefaultAsync(i => i.SKU == sku, ct);
    }
}
