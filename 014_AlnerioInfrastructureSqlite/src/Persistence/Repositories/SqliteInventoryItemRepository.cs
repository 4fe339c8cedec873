/*
 * Adds a SKU lookup to the shared SQLite base repository, querying its entity set for inventory
 * items.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Repositories;

public class SqliteInventoryItemRepository : SqliteRepositoryBase<InventoryItem>, IInventoryItemRepository
{
    public SqliteInventoryItemRepository(SqliteDbContext dbContext) : base(dbContext) { }

    public async Task<InventoryItem?> GetBySkuAsync(string sku, CancellationToken ct = default)
    {
        // Returns null when no item has this SKU; with no ordering, duplicate SKUs give whichever
        // row SQLite returns first.
        return await DbSet.FirstOrDefaultAsync(i => i.SKU == sku, ct);
    }
}
