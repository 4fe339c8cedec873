using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Telemetry.Entities;
using Alnerio.Domain.Telemetry.Enums;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Telemetry;

/// <summary>Drains the tenant's telemetry outbox to the backend. Rows older than their kind's
/// maximum age are dropped; events go out as one batch, feedback one row per request.</summary>
public sealed class TelemetryFlushService
{
    private const int BatchSize = 100;
    internal static readonly TimeSpan EventMaxAge = TimeSpan.FromDays(14);
    internal static readonly TimeSpan FeedbackMaxAge = TimeSpan.FromDays(60);

    private readonly ITenantDbContext _db;
    private readonly ITelemetrySender _sender;
    private readonly Func<DateTime> _utcNow;

    public TelemetryFlushService(ITenantDbContext db, ITelemetrySender sender, Func<DateTime> utcNow)
    {
        _db = db;
        _sender = sender;
        _utcNow = utcNow;
    }

    /// <summary>Sends what is queued. A row is removed only when its send was confirmed;
    /// otherwise it is marked as attempted and stays for the next run.</summary>
    public async Task FlushOnceAsync(CancellationToken ct)
    {
        var now = _utcNow();
        // Oldest first, at most 100 rows per run; the rest wait for the next flush.
        var rows = await _db.TelemetryOutbox.OrderBy(e => e.CreatedAt).Take(BatchSize).ToListAsync(ct);
        if (rows.Count == 0)
            return;

        // Age is measured from creation, not from the last attempt, so retries never extend a
        // row's life. For example, an event created 15 days ago is dropped while feedback of that
        // age is still sent.
        var expired = rows.Where(e => now - e.CreatedAt
            > (e.Kind == TelemetryOutboxKind.Event ? EventMaxAge : FeedbackMaxAge)).ToList();
        foreach (var e in expired)
            _db.TelemetryOutbox.Remove(e);

        var fresh = rows.Except(expired).ToList();
        var events = fresh.Where(e => e.Kind == TelemetryOutboxKind.Event).ToList();
        if (events.Count > 0)
        {
            // All fresh events succeed or fail together, so a partial send cannot be recorded.
            if (await _sender.SendAsync(TelemetryOutboxKind.Event,
                events.Select(e => e.PayloadJson).ToList(), ct))
            {
                foreach (var e in events)
                    _db.TelemetryOutbox.Remove(e);
            }
            else
                foreach (var e in events)
                    e.MarkAttempted(now);
        }

        foreach (var fb in fresh.Where(e => e.Kind == TelemetryOutboxKind.Feedback))
        {
            // One row per request, always retried alone — never batched with another.
            if (await _sender.SendAsync(TelemetryOutboxKind.Feedback, new List<string> { fb.PayloadJson }, ct))
                _db.TelemetryOutbox.Remove(fb);
            else
                fb.MarkAttempted(now);
        }

        // Removals and attempt marks are committed together only here; a throw earlier leaves
        // every row in the outbox unchanged.
        await _db.SaveChangesAsync(ct);
    }
}

/// <summary>The local/offline purge. Pending telemetry events disappear; every other row
/// survives.</summary>
public static class TelemetryOutboxPurge
{
    /// <summary>
    /// Despite its name, this returns the rows that remain: feedback and other kinds, with every
    /// Event row filtered out.
    /// </summary>
    public static List<TelemetryOutboxEntry> PendingEventsRemoved(IEnumerable<TelemetryOutboxEntry> rows) =>
        rows.Where(e => e.Kind != TelemetryOutboxKind.Event).ToList();
}
