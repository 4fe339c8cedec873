using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Telemetry.Entities;
using Alnerio.Domain.Telemetry.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Alnerio.Application.Telemetry;

/// <summary>Host-side producer. It writes events and feedback only into the tenant's outbox;
/// <c>TelemetryFlushService</c> sends them.</summary>
public sealed class TelemetryRecorder : ITelemetryRecorder
{
    private readonly ITenantDbContext _db;
    private readonly ITelemetryContext _ctx;
    private readonly Func<DateTime> _utcNow;

    public TelemetryRecorder(ITenantDbContext db, ITelemetryContext ctx, Func<DateTime> utcNow) =>
        (_db, _ctx, _utcNow) = (db, ctx, utcNow);

    public async Task RecordEvent(string eventName, IReadOnlyDictionary<string, string> props)
    {
        // Unknown events are dropped before the opt-in query so they cost no database call.
        if (!TelemetryCatalog.IsKnownEvent(eventName) || !await OptedInAsync())
            return;
        EnqueueEvent(eventName, props, _utcNow());
        await _db.SaveChangesAsync();
    }

    /// <summary>Records the event at most once per claim key and day; claim and outbox row are
    /// saved in ONE SaveChanges. <c>true</c> when the event is not in the catalog, the day's
    /// claim already exists or was just written; <c>false</c> when the tenant is not opted in.
    /// A failed save is rethrown unless the day's claim was written elsewhere meanwhile.</summary>
    public async Task<bool> RecordOncePerDayAsync(
        string eventName, IReadOnlyDictionary<string, string> props, string claimKey)
    {
        // An unknown event reports true so the caller caches it as done and stops retrying it all
        // day.
        if (!TelemetryCatalog.IsKnownEvent(eventName))
            return true;
        if (!await OptedInAsync())
            return false;

        var now = _utcNow();
        // The day comes from the same "now" as the claim and row, so all three agree on the day
        // even just after midnight.
        var today = DateOnly.FromDateTime(now);
        if (await _db.TelemetryDailyClaims
                .AsNoTracking()
                .AnyAsync(c => c.ClaimKey == claimKey && c.Day == today))
            return true;

        var claim = TelemetryDailyClaim.Create(claimKey, today, now);

        _db.TelemetryDailyClaims.Add(claim);
        var entry = EnqueueEvent(eventName, props, now);

        try
        {
            await _db.SaveChangesAsync();
            return true;
        }
        catch (DbUpdateException)
        {
            // A concurrent writer may have saved the same key and day first. Its unique claim
            // wins, and this call then counts as recorded instead of failing.
            if (await ClaimedElsewhereAsync(claimKey, today, claim, entry))
                return true;
            throw;
        }
    }

    /// <summary>After a failed save: detaches the candidate claim and its event, then asks the
    /// database whether a claim for the key and day already exists.</summary>
    private async Task<bool> ClaimedElsewhereAsync(
        string claimKey, DateOnly day, TelemetryDailyClaim claim, TelemetryOutboxEntry entry)
    {
        // Detaching keeps the failed claim and outbox row from being saved again by a later
        // SaveChanges on the same context. This happens only when the context is a DbContext.
        if (_db is DbContext dbContext)
        {
            dbContext.Entry(claim).State = EntityState.Detached;
            dbContext.Entry(entry).State = EntityState.Detached;
        }
        return await _db.TelemetryDailyClaims
            .AsNoTracking()
            .AnyAsync(c => c.ClaimKey == claimKey && c.Day == day);
    }

    /// <summary>Whether the tenant has opted in to telemetry.</summary>
    private Task<bool> OptedInAsync() =>
        _db.TenantSettings.AsNoTracking().Select(s => s.TelemetryOptIn).FirstOrDefaultAsync();

    private TelemetryOutboxEntry EnqueueEvent(string eventName, IReadOnlyDictionary<string, string> props, DateTime now)
    {
        var req = new
        {
            instanceId = _ctx.InstanceId,
            appVersion = _ctx.AppVersion,
            os = _ctx.Os,
            eventName,
            props = TelemetryCatalog.FilterProps(eventName, props),
            day = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0, DateTimeKind.Utc),
        };
        return Enqueue(TelemetryOutboxKind.Event, JsonSerializer.Serialize(req), now);
    }

    public async Task RecordFeedback(FeedbackSubmission feedback)
    {
        var now = _utcNow();
        var body = new
        {
            instanceId = _ctx.InstanceId,
            appVersion = _ctx.AppVersion,
            screen = TelemetryScreen.Normalize(feedback.Screen),
            category = feedback.Category,
            message = feedback.Message,
            contact = feedback.Contact,
            createdAt = now,
        };
        // The message stays on the device only until the backend has it: the sender deletes
        // the row on confirmation.
        Enqueue(TelemetryOutboxKind.Feedback, JsonSerializer.Serialize(body), now);
        await _db.SaveChangesAsync();
    }

    /// <summary>Adds the row to the outbox without saving and returns it, so a caller can
    /// detach it again.</summary>
    private TelemetryOutboxEntry Enqueue(TelemetryOutboxKind kind, string json, DateTime now)
    {
        var entry = TelemetryOutboxEntry.Create(kind, json, now);
        _db.TelemetryOutbox.Add(entry);
        return entry;
    }
}
