using Alnerio.Domain.POS.Aggregates;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Everything about a sale that enters <see cref="SaleFingerprint"/>: the
/// printed artefact is a fiscal boundary, so "the same sale" has to be
/// pinned down field by field rather than left to an aggregate's
/// <see cref="ToString"/>.
///
/// Voided and cancelled lines are left out, and lines carry only what
/// affects what is printed or what it costs. Calculations are in as well,
/// and <c>Subtotal</c>, <c>TotalDiscount</c> and <c>TotalTax</c> sit
/// alongside <c>GrandTotal</c>: a fingerprint over the grand total alone
/// matched any two sales reaching that number. <see cref="CustomerId"/>
/// separates two customers' same-looking sales into two numbers.
/// </summary>
public sealed record SaleProjection(
    IReadOnlyList<SaleLine> Lines,
    IReadOnlyList<SaleCalculation> Calculations,
    decimal Subtotal,
    decimal TotalDiscount,
    decimal TotalTax,
    decimal GrandTotal,
    string Currency,
    Guid? CustomerId)
{
    /// <summary>
    /// Only OrderLines are filtered by state; calculations and the four totals come from the ticket
    /// as they stand.
    /// </summary>
    public static SaleProjection Of(Ticket ticket) => new
    (
        ticket.OrderLines
            .Where(l => l.State is not ("Voided" or "Cancelled"))
            .Select(LineOf)
            .ToList(),
        ticket.Calculations
            .Select(c => new SaleCalculation(c.Id, c.CalculationTypeId, c.SortOrder, c.Rate, c.Amount))
            .ToList(),
        ticket.Subtotal,
        ticket.TotalDiscount,
        ticket.TotalTax,
        ticket.GrandTotal,
        ticket.Currency,
        ticket.CustomerId
    );

    /// <summary>
    /// Face value is rounded to two places like Money, e.g. (10.00 + 1.50 + 0) × 2 = 23.00; a line
    /// charging 20.00 carries a 3.00 discount.
    /// </summary>
    private static SaleLine LineOf(Alnerio.Domain.POS.Entities.OrderLine l)
    {
        // The line's discount: how far its face value exceeds what it charges.
        // A gifted line is flagged as such and carries no discount here.
        var face = decimal.Round((l.UnitPrice + l.ModifierTotal + l.CustomizationTotal) * l.Quantity,
            2, MidpointRounding.AwayFromZero);
        // State is matched as exact, case-sensitive text, as are "Voided" and "Cancelled" above.
        var isGift = l.State == "Gifted";
        // The discount is clamped at zero, so a line charging more than its face value never
        // yields a negative discount.
        return new SaleLine(
            l.Id, l.ProductId, l.ProductNameAr, l.ProductNameEn,
            l.UnitCode, l.PriceListId, isGift, l.TimerId, l.TimedMinutes, l.Quantity, l.UnitPrice,
            isGift ? 0m : Math.Max(0m, face - l.TotalPrice), l.TotalPrice,
            l.Modifiers.Select(m => new SaleModifier(m.ModifierId, m.NameAr, m.PriceAdjustment)).ToList(),
            l.RecipeCustomizations.Select(c => new SaleCustomization(
                c.OriginalInventoryItemId, c.SubstituteInventoryItemId,
                c.Action.ToString(), c.PriceAdjustment)).ToList());
    }
}
