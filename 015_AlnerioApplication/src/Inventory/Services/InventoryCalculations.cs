/*
 * Values stock and converts units: received goods are blended into a weighted average cost,
 * quantities and costs are rescaled by the ratio of a unit's conversion factor to the base unit's,
 * and mismatched unit groups raise a domain error.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Application.Inventory.Services;

public static class InventoryCalculations
{
    public static decimal WeightedAverageCost(decimal currentStock, decimal currentCostPrice, decimal receivedQuantity, decimal receivedCostPerUnit)
    {
        // With no positive stock on hand the old cost carries no weight, so the received unit cost
        // is used as is.
        if (currentStock <= 0)
        {
            return receivedCostPerUnit;
        }

        // Example: 10 on hand at 2.00 plus 30 received at 3.00 gives (20 + 90) / 40 = 2.75, kept
        // to four decimal places.
        return Math.Round((currentStock * currentCostPrice + receivedQuantity * receivedCostPerUnit) / (currentStock + receivedQuantity), 4, MidpointRounding.AwayFromZero);
    }

    public static decimal ToBaseQuantity(decimal quantity, decimal uomConversionFactor, decimal baseUomConversionFactor)
    {
        if (baseUomConversionFactor == 0)
        {
            throw new InvalidOperationException("Base UOM conversion factor cannot be zero.");
        }

        return quantity * (uomConversionFactor / baseUomConversionFactor);
    }

    public static decimal CostToBaseUnit(decimal costPerUnit, decimal uomConversionFactor, decimal baseUomConversionFactor)
    {
        var factor = uomConversionFactor / baseUomConversionFactor;
        // Example: a factor of 12 turns 24 per unit into 2 per base unit; a non-positive factor
        // leaves the cost unchanged.
        return factor <= 0 ? costPerUnit : costPerUnit / factor;
    }

    public static void ValidateUomGroup(string sourceGroupName, string baseGroupName)
    {
        if (!UnitGroups.Same(sourceGroupName, baseGroupName))
        {
            throw new DomainException("UOM_GROUP_MISMATCH", $"UOM group '{sourceGroupName}' is not compatible with base UOM group '{baseGroupName}'.");
        }
    }
}
