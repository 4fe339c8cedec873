using Alnerio.Application.Automation.Events;
using Alnerio.Domain.Catalog.DailyAvailability;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// Pending availability refreshes by branch and availability-changed events.
/// </summary>
public sealed class AvailabilityPending
{
    /// <summary>
    /// Product ids per branch; the HashSet makes touching the same product twice in a branch a
    /// no-op, so each product is refreshed at most once per branch.
    /// </summary>
    internal readonly Dictionary<Guid, HashSet<Guid>> TouchedByBranch = [];
    internal readonly List<ProductAvailabilityChangedEvent> Events = [];

    /// <summary>Whether no branch refresh and no event are scheduled.</summary>
    public bool IsEmpty => TouchedByBranch.Count == 0 && Events.Count == 0;

    internal void Touch(Guid branchId, Guid productId)
    {
        // Creates the branch's set on first touch only, so a later touch reuses it.
        if (!TouchedByBranch.TryGetValue(branchId, out var products))
            TouchedByBranch[branchId] = products = [];
        products.Add(productId);
    }
}

/// <summary>
/// A snapshot of a product's availability in a branch for one business day.
/// </summary>
public sealed record AvailabilityDaySnapshot(
    Guid Id, Guid ProductId, Guid BranchId, DateOnly BusinessDate, string UnitCode,
    DayCounters Counters, decimal Remaining, int Sequence, string Policy, string OverSell);
