using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Pure guards over a <see cref="TicketTimer"/> query. Applied BEFORE any
/// mutation so a rejected request never leaves a partial void (parity
/// `2026-02-06-timer-sessions.md` §9.7).
/// </summary>
public static class TicketTimerGuards
{
    /// <summary>
    /// Rejects when ANY timer on the ticket is open. The timer-layer
    /// counterpart of <c>TicketLineGuards.EnsureNoneSendingAsync</c>: the
    /// engine settlement entry points ("all lines removed" semantics) reject
    /// on a running session rather than letting a void sweep swallow it.
    /// Error code: <c>TIMER_RUNNING</c> (Details = running count).
    /// </summary>
    public static async Task EnsureNoneRunningAsync(
        ITenantDbContext db,
        Guid ticketId,
        CancellationToken ct)
    {
        // Counts rather than loads rows, so only the number of running sessions leaves the
        // database; the count becomes the error's Details.
        var running = await db.TicketTimers
            .AsNoTracking()
            .CountAsync(t => t.TicketId == ticketId && t.State == "Running", ct);

        if (running > 0)
            throw Running(running);
    }

    /// <summary>
    /// Rejects when an open timer is currently bound to any of the given
    /// entities — the void-all-lines guard for timer entity types.
    /// </summary>
    public static async Task EnsureStationNotRunningAsync(
        ITenantDbContext db,
        Guid ticketId,
        IReadOnlyCollection<Guid> entityIds,
        CancellationToken ct)
    {
        // An empty id list means no resource can be bound, so return without querying; this also
        // avoids translating an empty Contains.
        if (entityIds.Count == 0) return;

        var running = await db.TicketTimers
            .AsNoTracking()
            .CountAsync(
                t => t.TicketId == ticketId
                     && t.State == "Running"
                     && t.EntityId != null
                     && entityIds.Contains(t.EntityId.Value),
                ct);

        if (running > 0)
            throw Running(running);
    }

    /// <summary>
    /// Both guards throw this same error, so callers see one TIMER_RUNNING code whether the whole
    /// ticket or only chosen resources were checked.
    /// </summary>
    public static DomainException Running(int count) => new(
        "TIMER_RUNNING",
        "A session is still running on this ticket — stop it first.")
    { Details = new { RunningTimers = count } };
}
