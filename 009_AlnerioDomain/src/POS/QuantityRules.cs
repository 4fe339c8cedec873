using Alnerio.Domain.Catalog;
using Alnerio.Domain.Common;

namespace Alnerio.Domain.POS;

/// <summary>
/// The rules a line of goods must meet because of how it is sold — not
/// because of its money terms, which <see cref="MoneyRules"/> owns.
///
/// A measured product is sold by measure, so its quantity lives on a
/// decimal grid; every other product is whole goods and a fraction of one
/// is a data error the completion refuses.
/// </summary>
public static class QuantityRules
{
    /// <summary>The quantity a line carries, or <see cref="DomainException"/>.</summary>
    public static void Validate(decimal quantity, string unitCode, int decimals)
    {
        // Zero and negative quantities are rejected for every unit, before the unit is even
        // considered.
        if (quantity <= 0)
            throw new DomainException(
                ErrorCodes.InvalidQuantity,
                "Quantity must be greater than zero.");

        if (!SaleUnits.IsMeasured(unitCode))
        {
            // Non-measured units must be whole numbers: 2.0 passes, but 2.5 throws.
            if (quantity != decimal.Truncate(quantity))
                throw new DomainException(
                    ErrorCodes.QuantityMustBeWhole,
                    "This product is sold by the piece; its quantity must be a whole number.");
            return;
        }

        // The column carries thousandths; a hand-written argument may not,
        // and the clamp is the same one the column enforces.
        var places = Math.Clamp(decimals, 0, 3);
        // For example, with decimals set to 5 the value is clamped to 3 places, so 1.2345 throws
        // while 1.234 passes; a negative decimals value clamps to 0 and requires whole numbers.
        if (decimal.Round(quantity, places) != quantity)
            throw new DomainException(
                ErrorCodes.QuantityTooPrecise,
                $"This product's quantity takes at most {places} decimal places.")
            { Details = new { decimalPlaces = places } };
    }
}
