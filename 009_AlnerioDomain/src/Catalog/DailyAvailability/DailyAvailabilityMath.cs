namespace Alnerio.Domain.Catalog.DailyAvailability;

public readonly record struct DayCounters(
    decimal Opening, decimal Added, decimal Corrected, decimal Sold, decimal GivenBack)
{
    /// <summary>Opening + added + corrected − sold + given back.</summary>
    public decimal Remaining => Opening + Added + Corrected - Sold + GivenBack;
}

/// <summary>A quantity move's effects: what must happen to the counters and whether sold-out state changes.</summary>
public readonly record struct AvailabilityMove(DayCounters Counters, string? Transition);

/// <summary>A day's close: its kind, leftover, and what opens tomorrow.</summary>
public readonly record struct DayClose(string Kind, decimal Leftover, decimal Carried, bool WriteOffDue);

/// <summary>
/// Daily availability arithmetic: static functions over a day's counters, with no state of their own.
/// </summary>
public static class DailyAvailabilityMath
{
    /// <summary>
    /// A quantity move: a line's held quantity changes from <paramref name="held"/> to
    /// <paramref name="newHeld"/>. In block mode an increase beyond what remains is rejected
    /// before the counters change.
    /// </summary>
    public static AvailabilityMove Move(
        DayCounters day, decimal held, decimal newHeld, string overSell,
        Guid productId, string unitCode)
    {
        // Both quantities are checked, not just the new one, so a delta can never be built from a
        // corrupt held value.
        if (held < 0m || newHeld < 0m)
            throw new ArgumentOutOfRangeException(nameof(newHeld), "A line never holds a negative quantity.");

        // Example: a line going from 3 to 5 gives delta 2 and counts as a sale of 2; going from 5
        // to 3 gives delta −2 and counts as 2 given back.
        var delta = newHeld - held;
        // An unchanged quantity returns the day as it is, with no transition, so repeated edits
        // leave the counters alone.
        if (delta == 0m) return new AvailabilityMove(day, null);

        // Only increases are checked and only in block mode; warn mode lets remaining go negative,
        // and a decrease is always accepted.
        if (delta > 0 && overSell == OverSellModes.Block && delta > day.Remaining)
            throw Exhausted(productId, day.Remaining, unitCode);

        // Counters only grow: a decrease adds its magnitude to GivenBack rather than lowering
        // Sold, so both totals stay non-negative.
        var counters = delta > 0
            ? day with { Sold = day.Sold + delta }
            : day with { GivenBack = day.GivenBack - delta };

        // The transition compares remaining before and after, so crossing zero in either direction
        // is reported exactly once.
        return new AvailabilityMove(counters, TransitionOf(day.Remaining, counters.Remaining));
    }

    /// <summary>Management: add stock. The amount arrives already converted to the sell unit's exact decimal.</summary>
    public static AvailabilityMove Add(DayCounters day, decimal quantity)
    {
        // Zero or negative additions are rejected; stock is lowered only through Recount.
        if (quantity <= 0m)
            throw new Common.DomainException("INVALID_QUANTITY", "Quantity must be greater than zero.");

        var counters = day with { Added = day.Added + quantity };
        return new AvailabilityMove(counters, TransitionOf(day.Remaining, counters.Remaining));
    }

    /// <summary>Management: correct what is left to the physical count — one signed correction.</summary>
    public static AvailabilityMove Recount(DayCounters day, decimal counted)
    {
        if (counted < 0m)
            throw new Common.DomainException("DAILY_AVAILABILITY_INVALID", "The counted quantity cannot be negative.")
                { Details = new { reason = "negative" } };

        // The correction is the gap between the count and what remains. Example: remaining 4,
        // counted 7 gives +3; counted 1 gives −3. After this, remaining equals the count exactly.
        var counters = day with { Corrected = day.Corrected + (counted - day.Remaining) };
        return new AvailabilityMove(counters, TransitionOf(day.Remaining, counters.Remaining));
    }

    /// <summary>
    /// The day's close under its policy. A negative remaining — the allowed over-sell — counts
    /// as a zero leftover. The reset policy writes off a positive leftover; the carry-over policy
    /// carries it into the next day.
    /// </summary>
    public static DayClose Close(DayCounters day, string policy)
    {
        // Example: remaining −2 after an allowed over-sell closes with leftover 0, so nothing is
        // written off or carried.
        var leftover = Math.Max(0m, day.Remaining);
        return policy switch
        {
            AvailabilityPolicies.Reset => new DayClose(DayCloseKinds.Reset, leftover, 0m, leftover > 0m),
            AvailabilityPolicies.CarryOver => new DayClose(DayCloseKinds.CarryOver, leftover, leftover, false),
            _ => throw new ArgumentOutOfRangeException(nameof(policy), policy, "Unknown availability policy.")
        };
    }

    /// <summary>
    /// Deactivating today's availability is Close with a different stamp — it removes the product
    /// from sale, it writes off and carries nothing.
    /// </summary>
    public static DayClose Deactivate(DayCounters day)
        => new(DayCloseKinds.Deactivated, Math.Max(0m, day.Remaining), 0m, false);

    /// <summary>
    /// A fresh day's opening: the reset policy's configured quantity, or the carry-over policy's
    /// leftover of the day before.
    /// </summary>
    public static decimal OpeningFor(string policy, decimal resetQuantity, decimal lastCarried) => policy switch
    {
        AvailabilityPolicies.Reset => resetQuantity,
        AvailabilityPolicies.CarryOver => lastCarried,
        _ => throw new ArgumentOutOfRangeException(nameof(policy), policy, "Unknown availability policy.")
    };

    /// <summary>The sold-out transition a before/after remaining pair implies, if any.</summary>
    public static string? TransitionOf(decimal before, decimal after)
    {
        // Zero counts as sold out, so a drop from 1 to 0 reports SoldOut and a rise from 0 to 1
        // reports BackInStock.
        if (before > 0m && after <= 0m) return AvailabilityActions.SoldOut;
        if (before <= 0m && after > 0m) return AvailabilityActions.BackInStock;
        return null;
    }

    /// <summary>
    /// The reported remaining is floored at zero so an over-sold day never shows a negative figure.
    /// </summary>
    public static Common.DomainException Exhausted(Guid productId, decimal remaining, string unitCode)
        => new("DAILY_QUANTITY_EXHAUSTED", "Today's quantity of this product is sold out.")
        { Details = new { productId, remaining = Math.Max(0m, remaining), unitCode } };

    public static Common.DomainException DayClosed(Guid productId)
        => new("DAILY_DAY_CLOSED", "Today's availability of this product was closed; it opens again tomorrow.")
        { Details = new { productId } };
}
