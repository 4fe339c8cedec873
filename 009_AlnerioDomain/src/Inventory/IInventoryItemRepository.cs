/*
 * Extends the generic repository with a SKU lookup whose result is nullable, unlike GetByIdAsync.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Aggregates;

namespace Alnerio.Domain.Inventory;

public interface IInventoryItemRepository : IRepository<InventoryItem>
{
    Task<InventoryItem?> GetBySkuAsync(string sku, CancellationToken ct = default);
}
