using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Domain.Inventory.Services;

/// <summary>
/// Domain service for inventory operations that span multiple entities
/// or require collection-level knowledge (e.g., batch selection with oldest-first preference).
///
/// Per §6.2 DDD Layering: business logic that doesn't belong to a single entity
/// goes in a Domain Service. But it MUST NOT have dependencies on
/// IFileSystem, IEmailSender, Application handlers, or infrastructure abstractions.
/// </summary>
public static class InventoryDomainService
{
    /// <summary>
    /// Selects batches for deduction using FIFO when an upstream <see cref="Entities.BranchSettings"/>
    /// pre-selection is NOT required (i.e., the caller already filtered to FIFO).
    /// </summary>
    /// <param name="availableBatches">
    /// Batches with RemainingQuantity &gt; 0, pre-loaded by the caller (handler).
    /// </param>
    /// <param name="totalQtyNeeded">Total quantity to deduct across batches.</param>
    /// <returns>Ordered list of (batch, deductQuantity) tuples.</returns>
    /// <exception cref="DomainException">Thrown if the quantity needed is not positive.</exception>
    public static List<BatchAllocation> SelectBatchesFifo(
        List<BatchStock> availableBatches,
        decimal totalQtyNeeded)
    {
        // Checked before ordering; an empty batch list with a positive quantity returns an empty
        // list, not an error.
        if (totalQtyNeeded <= 0)
            throw new DomainException("DEDUCT_QUANTITY_INVALID", "Deduction quantity must be positive.");

        // Batches are not filtered here; SelectFromOrdered skips any with zero or negative
        // remaining quantity.
        var ordered = availableBatches.OrderBy(b => b.CreatedAt);
        return SelectFromOrdered(ordered, totalQtyNeeded);
    }

    /// <summary>
    /// Fallback ordering when <see cref="Entities.BranchSettings.BatchSelectionStrategy"/>
    /// is <c>FEFO</c>. Mirrors <see cref="SelectBatchesFifo"/> structure but orders by expiry
    /// first, with CreatedAt as a tiebreaker. Non-expiring / null-expiry batches fall to the
    /// end (treated as <see cref="DateTime.MaxValue"/> for ordering).
    /// </summary>
    /// <param name="availableBatches">Pre-loaded candidate batches (caller filtered to RemainingQuantity &gt; 0).</param>
    /// <param name="totalQtyNeeded">Total quantity to deduct.</param>
    /// <returns>Ordered list of (batch, quantity) allocations.</returns>
    /// <exception cref="DomainException">Thrown when the quantity needed is not positive.</exception>
    public static List<BatchAllocation> SelectBatchesFefo(
        List<BatchStock> availableBatches,
        decimal totalQtyNeeded)
    {
        if (totalQtyNeeded <= 0)
            throw new DomainException("DEDUCT_QUANTITY_INVALID", "Deduction quantity must be positive.");

        // Null expiry sorts as MaxValue, so non-expiring batches are used last; equal expiries
        // fall back to oldest first.
        var ordered = availableBatches
            .OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue)
            .ThenBy(b => b.CreatedAt);
        // The result may cover less than requested when stock is short; callers must compare the
        // summed quantities with what was needed.
        return SelectFromOrdered(ordered, totalQtyNeeded);
    }

    /// <summary>
    /// Selects serial numbers for sale deduction (FIFO by enrollment order).
    /// </summary>
    public static List<SerialNumberRecord> SelectSerialsFifo(
        List<SerialNumberRecord> availableSerials,
        int countNeeded)
    {
        if (countNeeded <= 0)
            throw new DomainException("DEDUCT_QUANTITY_INVALID", "Serial count needed must be positive.");

        // Returns fewer serials than requested when not enough are available; no error is raised.
        return availableSerials
            .Where(s => s.Status == "Available")
            .OrderBy(s => s.CreatedAt)
            .Take(countNeeded)
            .ToList();
    }

    /// <summary>
    /// Calculates the quantity in base UOM from the source UOM quantity.
    /// </summary>
    public static decimal ConvertToBaseQuantity(decimal quantity, decimal uomConversionFactor, decimal baseUomConversionFactor)
    {
        if (baseUomConversionFactor == 0)
            throw new DomainException("UOM_BASE_FACTOR_ZERO", "Base UOM conversion factor cannot be zero.");

        // Example: 2 boxes with factor 12 and base factor 1 → 2 × 12 / 1 = 24 base units.
        return quantity * (uomConversionFactor / baseUomConversionFactor);
    }

    /// <summary>
    /// Calculates cost per unit in base UOM from the source UOM cost.
    /// </summary>
    public static decimal ConvertCostToBaseUnit(decimal costPerUnit, decimal uomConversionFactor, decimal baseUomConversionFactor)
    {
        // Division by a zero base factor throws here, unlike ConvertToBaseQuantity's domain error.
        var ratio = uomConversionFactor / baseUomConversionFactor;
        // Example: cost 60 per box, factor 12, base 1 → ratio 12 → 5 per base unit; a non-positive
        // ratio leaves the cost unchanged.
        return ratio > 0 ? costPerUnit / ratio : costPerUnit;
    }

    /// <summary>
    /// Calculates a weighted average cost after a new purchase.
    /// </summary>
    public static decimal CalculateWeightedAverageCost(
        decimal currentStock, decimal currentCostPrice,
        decimal receivedQuantity, decimal receivedCostPerUnit)
    {
        // Empty or negative stock carries no meaningful cost, so the new purchase cost replaces it
        // outright.
        if (currentStock <= 0)
            return receivedCostPerUnit;

        // Example: 10 at 5.00 plus 30 at 7.00 → (50 + 210) / 40 = 6.5; rounded to 4 places.
        return Math.Round(
            (currentStock * currentCostPrice + receivedQuantity * receivedCostPerUnit)
            / (currentStock + receivedQuantity),
            4,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>Same UoM group between two UomDefinitions.</summary>
    public static bool SameUomGroup(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Throws when the source and base UoM are in different conversion groups.</summary>
    public static void ValidateUomGroup(string? sourceGroupName, string? baseGroupName)
    {
        if (!SameUomGroup(sourceGroupName, baseGroupName))
            throw new DomainException(
                "UOM_GROUP_MISMATCH",
                $"UOM group '{sourceGroupName}' is not compatible with base UOM group '{baseGroupName}'.");
    }

    /// <summary>
    /// Validates that a tracking mode change is permitted (stock must be zero).
    /// </summary>
    public static void ValidateTrackingModeChange(string currentMode, string newMode, decimal currentStock)
    {
        // Same-mode requests always pass, even with stock on hand.
        if (string.Equals(currentMode, newMode, StringComparison.OrdinalIgnoreCase))
            return;

        // Negative stock also blocks the change; only exactly zero is allowed.
        if (currentStock != 0)
            throw new DomainException(
                "TRACKING_MODE_CHANGE_BLOCKED",
                $"Cannot change tracking mode from '{currentMode}' to '{newMode}' while stock exists. Current stock: {currentStock}. Adjust stock to zero first.");
    }

    // =========================================================================
    // Private Helpers
    // =========================================================================

    private static List<BatchAllocation> SelectFromOrdered(IEnumerable<BatchStock> orderedBatches, decimal totalQuantity)
    {
        var allocations = new List<BatchAllocation>();
        var remainingToDeduct = totalQuantity;

        foreach (var batch in orderedBatches)
        {
            // Stops as soon as the requested quantity is covered, leaving later batches untouched.
            if (remainingToDeduct <= 0)
                break;
            if (batch.RemainingQuantity <= 0)
                continue;

            // Example: need 15, batches of 10 and 8 → allocations 10 then 5.
            var deductFromThis = Math.Min(remainingToDeduct, batch.RemainingQuantity);
            allocations.Add(new BatchAllocation(batch, deductFromThis));
            remainingToDeduct -= deductFromThis;
        }

        return allocations;
    }

    public record BatchAllocation(BatchStock Batch, decimal Quantity);
}
