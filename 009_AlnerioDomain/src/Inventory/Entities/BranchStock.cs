/*
 * Holds one inventory item's on-hand quantity and cost price in a specific store of a branch, with
 * settable minimum, maximum and reorder levels. Create checks the store, the item and the cost.
 * Later changes go through AdjustQuantity and SetCostPrice.
 */
using System;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Inventory.Entities;

public class BranchStock : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid InventoryItemId { get; private set; }
    public decimal CurrentStock { get; private set; }
    public decimal CostPrice { get; private set; }
    public decimal MinStockLevel { get; set; }
    public decimal MaxStockLevel { get; set; }
    public decimal ReorderPoint { get; set; }
    public uint RowVersion { get; set; }

    private BranchStock() { } // For EF

    public static BranchStock Create(
        Guid tenantId,
        StoreRef store,
        Guid inventoryItemId,
        decimal currentStock,
        decimal costPrice,
        Guid? id = null)
    {
        // Unlike the cost, the opening currentStock is not range-checked, so a zero or negative
        // starting stock is accepted.
        var validatedStore = store.Require();
        if (inventoryItemId == Guid.Empty)
            throw new DomainException("INVENTORY_ITEM_REQUIRED", "Inventory item is required.");
        if (costPrice < 0)
            throw new DomainException("COST_PRICE_NEGATIVE", "Cost price cannot be negative.");

        var branchStock = new BranchStock
        {
            TenantId = tenantId,
            BranchId = validatedStore.BranchId,
            StoreId = validatedStore.StoreId,
            InventoryItemId = inventoryItemId,
            CurrentStock = currentStock,
            CostPrice = costPrice
        };
        if (id.HasValue) branchStock.Id = id.Value;
        return branchStock;
    }

    /// <summary>
    /// Applies a signed change with no bound: 12 with +5 gives 17, and 12 with -20 gives -8.
    /// </summary>
    public void AdjustQuantity(decimal delta)
    {
        CurrentStock += delta;
    }

    public void SetCostPrice(decimal cost)
    {
        // A cost of zero is accepted and only negative values throw, the same rule as in Create.
        if (cost < 0)
            throw new DomainException("COST_PRICE_NEGATIVE", "Cost price cannot be negative.");
        CostPrice = cost;
    }
}
