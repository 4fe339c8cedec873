using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Printing.Issuance;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>One print job of an issuance, as its delivery is derived from it.</summary>
public sealed record DeliveryJob(string Status, bool DeliveryUncertain, DateTime? SupersededAt);

/// <summary>
/// An issuance's delivery state, derived from its live (unsuperseded) print jobs. The states are
/// the domain's <see cref="ReceiptDeliveryStates"/>; a delivered issuance reads Printed.
/// </summary>
public static class IssuanceDelivery
{
    public const string Pending = ReceiptDeliveryStates.Pending;
    public const string Completed = ReceiptDeliveryStates.Printed;
    public const string Unknown = ReceiptDeliveryStates.Unknown;
    public const string ReprintRequested = ReceiptDeliveryStates.ReprintRequested;
    public const string Voided = ReceiptDeliveryStates.Voided;

    /// <summary>How long after the card charge a delivered receipt may still be resent.</summary>
    public const int ResendWindowMinutes = 10;

    /// <summary>
    /// The state the jobs decide, or null when no live job is left to decide it: Uncertain while a
    /// job may have printed unconfirmed, Pending while any job still waits, Printed once every
    /// job completed, Failed when the rest ended failed.
    /// </summary>
    public static string? StateOf(IEnumerable<DeliveryJob> jobs)
    {
        var live = jobs.Where(j => j.SupersededAt == null).ToList();
        if (live.Count == 0)
        {
            return null;
        }

        if (live.Any(j => j.DeliveryUncertain))
        {
            return ReceiptDeliveryStates.Uncertain;
        }

        if (live.All(j => j.Status == PrintJobStatuses.Completed))
        {
            return ReceiptDeliveryStates.Printed;
        }

        return live.Any(j => !PrintJobStatuses.FailedLike.Contains(j.Status) && j.Status != PrintJobStatuses.Completed)
            ? ReceiptDeliveryStates.Pending
            : ReceiptDeliveryStates.Failed;
    }

    /// <summary>Re-derives one issuance's delivery from its jobs; a sticky state is kept. Returns
    /// whether the state moved.</summary>
    public static async Task<bool> RecomputeAsync(ITenantDbContext db, Guid issuanceId, ILogger logger, CancellationToken ct = default)
    {
        var current = await db.ReceiptIssuances.AsNoTracking()
            .Where(i => i.Id == issuanceId)
            .Select(i => i.DeliveryState)
            .FirstOrDefaultAsync(ct);
        if (current is null || ReceiptDeliveryStates.IsSticky(current))
        {
            return false;
        }

        var jobs = await db.PrintJobs.AsNoTracking()
            .Where(j => j.IssuanceId == issuanceId)
            .Select(j => new DeliveryJob(j.Status, j.DeliveryUncertain, j.SupersededAt))
            .ToListAsync(ct);
        var next = StateOf(jobs);
        if (next is null || next == current)
        {
            return false;
        }

        // The state read above guards the write, so a concurrent move is not overwritten.
        var now = DateTime.UtcNow;
        var moved = await db.ReceiptIssuances
            .Where(i => i.Id == issuanceId && i.DeliveryState == current)
            .ExecuteUpdateAsync(s => s
                .SetProperty(i => i.DeliveryState, next)
                .SetProperty(i => i.DeliveryUpdatedAt, now)
                .SetProperty(i => i.StateVersion, i => i.StateVersion + 1), ct);

        if (moved > 0)
        {
            logger.LogInformation("Receipt {IssuanceId} delivery {From} -> {To}", issuanceId, current, next);
        }

        return moved > 0;
    }

    /// <summary>Recomputes the issuances of the given jobs and returns those whose delivery moved.</summary>
    public static async Task<List<Guid>> RecomputeForJobsAsync(
        ITenantDbContext db, IReadOnlyCollection<Guid> jobIds, ILogger logger, CancellationToken ct)
    {
        if (jobIds.Count == 0)
        {
            return [];
        }

        var issuanceIds = await db.PrintJobs.AsNoTracking()
            .Where(j => jobIds.Contains(j.Id) && j.IssuanceId != null)
            .Select(j => j.IssuanceId!.Value)
            .Distinct()
            .ToListAsync(ct);

        var changed = new List<Guid>();
        foreach (var issuanceId in issuanceIds)
        {
            if (await RecomputeAsync(db, issuanceId, logger, ct))
            {
                changed.Add(issuanceId);
            }
        }

        return changed;
    }

    /// <summary>Flags the issuance as possibly printed twice; returns the rows that changed.</summary>
    public static Task<int> MarkDuplicatePossibleAsync(ITenantDbContext db, Guid issuanceId, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        return db.ReceiptIssuances
            .Where(i => i.Id == issuanceId && !i.DuplicatePossible)
            .ExecuteUpdateAsync(s => s
                .SetProperty(i => i.DuplicatePossible, true)
                .SetProperty(i => i.DeliveryUpdatedAt, now), ct);
    }
}
