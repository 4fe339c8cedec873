using Alnerio.Application.Common.Time;
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// Deterministic FIFO / FEFO batch selection.
///
/// This is a pure function over an already-loaded batch
/// list — no IO, no timestamps, no ambient state. Callers log the selected batch
/// IDs and the running total in their handler results.
///
/// FIFO: oldest <c>CreatedAt</c> first.
/// FEFO: soonest <c>ExpiryDate</c> first (expiry-less batches sort last); ties
/// broken by oldest <c>CreatedAt</c> for determinism.
/// Expired batches are never auto-selected — any shortfall is left uncovered so
/// the caller surfaces <c>INSUFFICIENT_NON_EXPIRED_STOCK</c>.
/// </summary>
public static class BatchSelector
{
    /// <summary>
    /// Quantity is what to draw from this batch. It is never more than the batch's
    /// RemainingQuantity, since every allocation goes through SelectFromOrdered.
    /// </summary>
    public record BatchAllocation(BatchStock Batch, decimal Quantity);

    /// <summary>
    /// Selects batches to cover <paramref name="totalQuantity"/> in FIFO order.
    /// Returns the allocations; <c>sum(allocations.Quantity)</c> may be less than
    /// the request when non-expired stock is insufficient.
    /// </summary>
    public static List<BatchAllocation> SelectFifo(
        IEnumerable<BatchStock> activeBatches,
        decimal totalQuantity,
        DateOnly businessToday)
    {
        // CreatedAt is the only sort key, so ties keep the input order because OrderBy is a stable
        // sort.
        var ordered = activeBatches
            .Where(b => !BusinessCalendar.IsExpired(b.ExpiryDate, businessToday))
            .OrderBy(b => b.CreatedAt);
        return SelectFromOrdered(ordered, totalQuantity);
    }

    /// <summary>
    /// Selects batches to cover <paramref name="totalQuantity"/> in FEFO order.
    /// Returns the allocations; <c>sum(allocations.Quantity)</c> may be less than
    /// the request when non-expired stock is insufficient.
    /// </summary>
    public static List<BatchAllocation> SelectFefo(
        IEnumerable<BatchStock> activeBatches,
        decimal totalQuantity,
        DateOnly businessToday)
    {
        // A null expiry maps to DateTime.MaxValue, which puts expiry-less batches after every
        // dated one.
        var ordered = activeBatches
            .Where(b => !BusinessCalendar.IsExpired(b.ExpiryDate, businessToday))
            .OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue)
            .ThenBy(b => b.CreatedAt);
        return SelectFromOrdered(ordered, totalQuantity);
    }

    /// <summary>
    /// Selects batches for waste/return removal — <b>expired batches included</b>.
    /// Expired stock has no other disposal path, so the auto-selection must reach
    /// it. Batches are ordered by the caller's removal preference (FIFO by
    /// CreatedAt, or FEFO by expiry with expiry-less batches last), with
    /// already-drained batches skipped. Covers up to
    /// <paramref name="totalQuantity"/>; the caller enforces sufficiency.
    /// </summary>
    public static List<BatchAllocation> SelectForRemoval(
        IEnumerable<BatchStock> activeBatches,
        decimal totalQuantity,
        bool fifo)
    {
        // Unlike the sale paths, this one has no expiry filter. Only empty batches are dropped, so
        // expired stock can still be removed.
        var remaining = activeBatches.Where(b => b.RemainingQuantity > 0m);
        var ordered = fifo
            ? remaining.OrderBy(b => b.CreatedAt)
            : remaining.OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue).ThenBy(b => b.CreatedAt);
        return SelectFromOrdered(ordered, totalQuantity);
    }

    /// <summary>
    /// Whether a batch can be sold: not expired, and (when a recall set is
    /// supplied) not matching a recalled lot.
    /// </summary>
    public static bool IsSellable(BatchStock batch, DateOnly businessToday,
        IReadOnlySet<string>? recalledLots)
        => !BusinessCalendar.IsExpired(batch.ExpiryDate, businessToday)
           && (recalledLots is null || !BatchLedger.IsRecalled(batch, recalledLots));

    /// <summary>
    /// Selects batches for a sale or internal transfer: quantity is drawn from
    /// sellable batches first (nearer expiry / older first when FIFO), then from
    /// the expired tail of non-recalled batches, and recalled lots are reached
    /// only when all other stock runs out.
    /// </summary>
    public static List<BatchAllocation> SelectForTransfer(
        IEnumerable<BatchStock> activeBatches,
        decimal totalQuantity,
        bool fifo,
        DateOnly businessToday,
        IReadOnlySet<string>? recalledLots = null)
        => SelectSellableFirst(activeBatches, totalQuantity, fifo, businessToday, recalledLots);

    /// <summary>
    /// Selects batches for a sale. Same sellable-first rule as
    /// <see cref="SelectForTransfer"/>; the irreducible expired tail (and so the
    /// expiry markup) is applied later by the caller.
    /// </summary>
    public static List<BatchAllocation> SelectForSale(
        IEnumerable<BatchStock> activeBatches,
        decimal totalQuantity,
        bool fifo,
        DateOnly businessToday,
        IReadOnlySet<string> recalledLots)
        => SelectSellableFirst(activeBatches, totalQuantity, fifo, businessToday, recalledLots);

    // Sellable batches (sorted per fifo, recalled lots excluded) are drawn first;
    // only the shortfall is filled from the remaining (expired/recalled) tail,
    // still sorted per fifo. Preferences: sellable first; nearer expiry first;
    // within same expiry, older first.
    private static List<BatchAllocation> SelectSellableFirst(
        IEnumerable<BatchStock> activeBatches,
        decimal totalQuantity,
        bool fifo,
        DateOnly businessToday,
        IReadOnlySet<string>? recalledLots)
    {
        // The list is materialised once because it is enumerated several times: for the recall
        // filter, the first pass and both shortfall pools.
        var all = activeBatches.Where(b => b.RemainingQuantity > 0m).ToList();
        // With a null or empty recall set, every non-empty batch counts as non-recalled, and the
        // second pool adds nothing new.
        var sellable = recalledLots is null || recalledLots.Count == 0
            ? all
            : all.Where(b => !BatchLedger.IsRecalled(b, recalledLots)).ToList();

        // The first pass sees only non-recalled batches that have not expired.
        var result = fifo
            ? SelectFifo(sellable, totalQuantity, businessToday)
            : SelectFefo(sellable, totalQuantity, businessToday);

        // Fill any shortfall from sellable-failing batches (expired / recalled),
        // respecting the same preference order among themselves.
        foreach (var pool in new[] { sellable, all })
        {
            // The sum is recomputed per pool because the previous pool may already have covered
            // the request.
            var shortfall = totalQuantity - result.Sum(a => a.Quantity);
            if (shortfall <= 0m) break;
            // SelectFromOrdered leaves a shortfall only after draining each batch it took, so
            // skipping used IDs never leaves part of a batch unreachable. Without the skip, those
            // batches would be allocated twice.
            var used = result.Select(a => a.Batch.Id).ToHashSet();
            // The first pool now reaches expired, non-recalled batches. The second pool also
            // reaches recalled lots, in the same fifo/FEFO order.
            var rest = pool.Where(b => !used.Contains(b.Id));
            result.AddRange(SelectForRemoval(rest, shortfall, fifo));
        }

        // The result can still fall short of totalQuantity when all stock is exhausted. Callers
        // must compare the sum themselves.
        return result;
    }

    private static List<BatchAllocation> SelectFromOrdered(IEnumerable<BatchStock> orderedBatches, decimal totalQuantity)
    {
        var allocations = new List<BatchAllocation>();
        var remaining = totalQuantity;

        foreach (var batch in orderedBatches)
        {
            // A zero or negative request returns an empty list.
            if (remaining <= 0m) break;

            // Example: with 7 remaining and batches of 5 and 4, the result is 5, then 2, and the
            // loop stops.
            var take = Math.Min(remaining, batch.RemainingQuantity);
            allocations.Add(new BatchAllocation(batch, take));
            remaining -= take;
        }

        return allocations;
    }
}
