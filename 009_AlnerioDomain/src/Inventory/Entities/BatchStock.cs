/*
 * Tracks the quantity and unit cost of one numbered batch of an inventory item in a specific
 * store, tied to the movement that first received it. Create sets the remaining quantity equal to
 * the initial one. Deduct removes stock. Receive checks the supplied expiry, may adopt it, and
 * then calls Restock, which averages the unit cost and raises both totals. Reverse puts stock back
 * but never above InitialQuantity. Through these methods RemainingQuantity stays between zero and
 * InitialQuantity.
 */
using System;
using System.Globalization;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Inventory.Entities;

public class BatchStock : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid InventoryItemId { get; private set; }
    public Guid BranchId { get; private set; }
    public Guid StoreId { get; private set; }
    public string BatchNumber { get; private set; } = string.Empty;
    public DateTime? ExpiryDate { get; private set; }
    public Guid ReceivedMovementId { get; private set; }
    public decimal InitialQuantity { get; private set; }
    public decimal RemainingQuantity { get; private set; }
    public decimal CostPerUnit { get; private set; }
    public string? ManufacturerName { get; set; }
    public string? LotNumber { get; set; }
    public string? OriginBatchNumber { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public uint RowVersion { get; set; }

    private BatchStock() { } // For EF

    public static BatchStock Create(
        Guid tenantId,
        Guid inventoryItemId,
        StoreRef store,
        string batchNumber,
        DateTime? expiryDate,
        Guid receivedMovementId,
        decimal initialQuantity,
        decimal costPerUnit,
        Guid? id = null)
    {
        // The branch and the store both come from the validated StoreRef, so a batch always
        // carries the pair together.
        var validatedStore = store.Require();
        if (string.IsNullOrWhiteSpace(batchNumber))
            throw new DomainException("BATCH_NUMBER_REQUIRED", "Batch number is required.");
        if (initialQuantity <= 0)
            throw new DomainException("BATCH_QUANTITY_INVALID",
                "Initial quantity must be positive.");
        if (costPerUnit < 0)
            throw new DomainException("BATCH_COST_NEGATIVE", "Cost per unit cannot be negative.");
        if (receivedMovementId == Guid.Empty)
            throw new DomainException("BATCH_MOVEMENT_REQUIRED",
                "Received movement ID is required.");

        var batchStock = new BatchStock
        {
            TenantId = tenantId,
            InventoryItemId = inventoryItemId,
            BranchId = validatedStore.BranchId,
            StoreId = validatedStore.StoreId,
            BatchNumber = batchNumber,
            ExpiryDate = expiryDate,
            ReceivedMovementId = receivedMovementId,
            InitialQuantity = initialQuantity,
            RemainingQuantity = initialQuantity,
            CostPerUnit = costPerUnit,
            CreatedAt = DateTime.UtcNow
        };
        // Id is overwritten only when a value is supplied.
        if (id.HasValue) batchStock.Id = id.Value;
        return batchStock;
    }

    public void Deduct(decimal quantity)
    {
        if (quantity <= 0)
            throw new DomainException("DEDUCT_QUANTITY_INVALID",
                "Deduction quantity must be positive.");
        // Deducting exactly the remaining amount is allowed and leaves zero. Anything more throws,
        // with the requested and remaining figures in Details.
        if (quantity > RemainingQuantity)
            throw new DomainException(
                "BATCH_INSUFFICIENT_STOCK",
                $"Cannot deduct {quantity} from batch {BatchNumber}. Remaining: {RemainingQuantity}.")
            { Details = new { Deducting = quantity, BatchNumber, Remaining = RemainingQuantity } };

        RemainingQuantity -= quantity;
    }

    public void Restock(decimal quantity, decimal costPerUnit)
    {
        if (quantity <= 0)
            throw new DomainException("BATCH_QUANTITY_INVALID",
                "Restock quantity must be positive.");
        if (costPerUnit < 0)
            throw new DomainException("BATCH_COST_NEGATIVE", "Cost per unit cannot be negative.");

        // Weighted average cost: 10 on hand at 2.00 plus 5 more at 5.00 gives (20 + 25) / 15 =
        // 3.00. The divisor is always positive, because the restock quantity is positive and the
        // remaining quantity never drops below zero.
        var newRemainingQuantity = RemainingQuantity + quantity;
        CostPerUnit = ((RemainingQuantity * CostPerUnit) + (quantity * costPerUnit)) /
                      newRemainingQuantity;
        // InitialQuantity grows with each restock, so the cap in Reverse also covers the stock
        // received later.
        InitialQuantity += quantity;
        RemainingQuantity = newRemainingQuantity;
    }

    public void Receive(decimal quantity, decimal costPerUnit, DateTime? expiryDate)
    {
        // A conflicting expiry is rejected only when both dates are set and units are still on
        // hand. Dates are compared by calendar day, so different times on the same day pass.
        if (expiryDate is not null &&
            ExpiryDate is not null &&
            RemainingQuantity > 0 &&
            expiryDate.Value.Date != ExpiryDate.Value.Date)
        {
            throw new DomainException("BATCH_EXPIRY_MISMATCH",
                $"Batch {BatchNumber} is already on hand with expiry {ExpiryDate.Value:yyyy-MM-dd}; this delivery says {expiryDate.Value:yyyy-MM-dd}.")
            {
                Details = new
                {
                    BatchNumber,
                    ExpectedExpiry = ExpiryDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    SuppliedExpiry = expiryDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                }
            };
        }

        // A supplied expiry replaces the stored one when none is set or the batch is empty. A null
        // expiry never clears an existing date.
        if (expiryDate is not null && (ExpiryDate is null || RemainingQuantity == 0))
            ExpiryDate = expiryDate;

        Restock(quantity, costPerUnit);
    }

    public void Reverse(decimal quantity)
    {
        if (quantity <= 0)
            throw new DomainException("REVERSE_QUANTITY_INVALID",
                "Reversal quantity must be positive.");

        // Example: with initial 10 and remaining 4, a reversal of up to 6 is allowed. Reversing 7
        // would reach 11, so it throws.
        if (RemainingQuantity + quantity > InitialQuantity)
            throw new DomainException(
                "BATCH_REVERSE_EXCEEDS_INITIAL",
                $"Reversal would exceed initial quantity of {InitialQuantity}.")
            { Details = new { InitialQuantity } };

        RemainingQuantity += quantity;
    }

    /// <summary>
    /// A blank or whitespace origin is stored as null; any other value is trimmed first.
    /// </summary>
    public void RecordOrigin(string? originBatchNumber)
        => OriginBatchNumber = string.IsNullOrWhiteSpace(originBatchNumber)
            ? null
            : originBatchNumber.Trim();
}
