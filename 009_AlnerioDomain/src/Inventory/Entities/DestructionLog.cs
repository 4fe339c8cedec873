/*
 * Records a single destruction of stock from a batch. After Create the record cannot be changed,
 * since every property except TenantId has a private setter and the class has no other methods. It
 * links the batch, the item, the store and the stock movement that took the quantity out. It can
 * also link a recall and a witness.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using System;

namespace Alnerio.Domain.Inventory.Entities;

public class DestructionLog : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    /// <summary>
    /// BatchStockId, StockMovementId and the user ids are taken as given, with no check for empty
    /// ids.
    /// </summary>
    public Guid BatchStockId { get; private set; }
    public Guid InventoryItemId { get; private set; }
    public Guid BranchId { get; private set; }
    public Guid StoreId { get; private set; }
    public string BatchNumber { get; private set; } = string.Empty;
    public decimal QuantityDestroyed { get; private set; }
    public Guid? BatchRecallId { get; private set; }
    public string DestructionMethod { get; private set; } = string.Empty;
    public string Reason { get; private set; } = string.Empty;
    public Guid DestroyedByUserId { get; private set; }
    /// <summary>
    /// WitnessName and WitnessUserId are independent, so either, both or neither may be recorded.
    /// </summary>
    public string? WitnessName { get; private set; }
    public Guid? WitnessUserId { get; private set; }
    public Guid StockMovementId { get; private set; }
    public DateTime DestroyedAt { get; private set; }
    public string? Notes { get; private set; }

    private DestructionLog()
    {
    } // For EF

    public static DestructionLog Create(
        Guid tenantId,
        Guid batchStockId,
        Guid inventoryItemId,
        StoreRef store,
        string batchNumber,
        decimal quantityDestroyed,
        string destructionMethod,
        string reason,
        Guid destroyedByUserId,
        Guid stockMovementId,
        string? witnessName = null,
        Guid? witnessUserId = null,
        Guid? batchRecallId = null,
        string? notes = null)
    {
        // Checks run in this order: the store, then a positive quantity, then a non-blank method,
        // then a non-blank reason. batchNumber is copied without any check.
        var validatedStore = store.Require();
        if (quantityDestroyed <= 0)
            throw new DomainException("DESTRUCTION_QUANTITY_INVALID", "Quantity must be positive.");

        if (string.IsNullOrWhiteSpace(destructionMethod))
            throw new DomainException("DESTRUCTION_METHOD_REQUIRED",
                "Destruction method is required.");

        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("DESTRUCTION_REASON_REQUIRED",
                "Destruction reason is required.");

        // A new Id and the current UTC time are assigned here, so the destruction time is the
        // moment the log is created; the caller cannot supply it.
        return new DestructionLog
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            BatchStockId = batchStockId,
            InventoryItemId = inventoryItemId,
            BranchId = validatedStore.BranchId,
            StoreId = validatedStore.StoreId,
            BatchNumber = batchNumber,
            QuantityDestroyed = quantityDestroyed,
            DestructionMethod = destructionMethod,
            Reason = reason,
            DestroyedByUserId = destroyedByUserId,
            StockMovementId = stockMovementId,
            WitnessName = witnessName,
            WitnessUserId = witnessUserId,
            BatchRecallId = batchRecallId,
            Notes = notes,
            DestroyedAt = DateTime.UtcNow
        };
    }
}
