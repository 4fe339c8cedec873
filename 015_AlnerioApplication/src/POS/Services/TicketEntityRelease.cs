using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Releases a department/counter entity (e.g. a table) when it is no longer
/// attached to any open ticket — the inverse of the allocate-on-open flow.
/// </summary>
/// <remarks>
/// <para>
/// A ticket may be closed or voided while another live ticket still references the
/// same entity. The entity is idle ONLY once no live ticket points at it and no timer
/// on it is running, so a void cannot orphan an entity.
/// </para>
/// <para>Both call sites (void a whole ticket / void the last line) share it, so the two
/// paths can never drift apart again.</para>
/// </remarks>
public static class TicketEntityRelease
{
    /// <summary>
    /// Returns the entity to its workflow default state if it was allocated and is now
    /// free. The state mutation is prepared but NOT saved, so it commits atomically
    /// with the close/void that triggers it.
    /// </summary>
    public static async Task<TicketEntityReleaseResult> PrepareReleaseAsync(
        ITenantDbContext db,
        Ticket ticket,
        TicketEntityLink link,
        CancellationToken ct)
    {
        // Checked before loading the entity, so a pinned entity is never touched or marked
        // modified; the caller can tell "still in use" apart from "nothing to do".
        if (await IsHeldElsewhereAsync(db, link.EntityId, ticket.Id, ct))
            return TicketEntityReleaseResult.None with { StillHeldByAnotherTicket = true };

        // Loaded tracked on purpose: SetState changes must be picked up by the caller's
        // SaveChanges so the release commits with the close/void.
        var entity = await db.EntityInstances.FirstOrDefaultAsync(e => e.Id == link.EntityId, ct);
        if (entity is null) return TicketEntityReleaseResult.None;

        // The type is only read for its default state and name, so it is not tracked.
        var type = await db.EntityTypes.AsNoTracking()
            .FirstOrDefaultAsync(et => et.Id == entity.EntityTypeId, ct);

        // A missing type, a type with no default state, or an entity already in its default state
        // all yield None; no event is raised for a no-op transition.
        if (type is null
            || string.IsNullOrWhiteSpace(type.DefaultState)
            || entity.CurrentState == type.DefaultState)
            return TicketEntityReleaseResult.None;

        // Captured before SetState overwrites it, so the state-changed event can report the
        // transition.
        var previousState = entity.CurrentState!;
        entity.SetState(type.DefaultState, type);
        return new TicketEntityReleaseResult(
            StillHeldByAnotherTicket: false,
            Released: entity,
            ReleasedState: type.DefaultState,
            PreviousState: previousState,
            EntityTypeName: type.NameEn);
    }

    /// <summary>True when another non-terminal ticket's line still references the entity or a timer on it is still running.</summary>
    public static async Task<bool> IsHeldElsewhereAsync(
        ITenantDbContext db, Guid entityId, Guid ticketId, CancellationToken ct)
    {
        // Only links whose ticket is neither Closed nor Voided count; the current ticket is
        // excluded since its own link is the one being released.
        var otherLineClaims = await db.TicketEntityLinks.AsNoTracking()
            .Join(db.Tickets.AsNoTracking(),
                  other => other.TicketId,
                  otherTicket => otherTicket.Id,
                  (other, otherTicket) => new { other, otherTicket })
            .Where(x => x.other.EntityId == entityId
                        && x.other.TicketId != ticketId
                        && x.otherTicket.State != "Closed"
                        && x.otherTicket.State != "Voided")
            .Select(x => x.other.Id)
            .AnyAsync(ct);

        if (otherLineClaims)
            return true;

        // Any running timer on the entity keeps it held, whichever ticket it belongs to.
        return await db.TicketTimers.AsNoTracking()
            .AnyAsync(t => t.EntityId == entityId && t.State == "Running", ct);
    }

    /// <summary>
    /// Broadcasts and publishes rule-engine events for an unlink and an entity
    /// release — both are out-of-band state changes with no aggregate event feeding
    /// the outbox. Best-effort: a misbehaving handler never fails the finalize.
    /// </summary>
    public static async Task PublishAfterCommitAsync(
        Alnerio.Mediation.IPublisher publisher,
        IUserNotificationService notifications,
        ILogger logger,
        Ticket ticket,
        TicketEntityLink link,
        TicketEntityReleaseResult result,
        Guid userId,
        Guid? departmentId,
        CancellationToken ct)
    {
        // Each publish/broadcast sits in its own try so one failure does not skip the others; this
        // runs after commit, so throwing could not undo the save anyway.
        try
        {
            // The unlink is published even when nothing was released, e.g. while another ticket
            // still holds the entity.
            await publisher.Publish(
                new TicketEntityUnlinkedEvent(
                    ticket.Id, ticket.TenantId, ticket.BranchId, userId,
                    link.EntityId, link.EntityTypeName, link.EntityName,
                    departmentId, ticket.TicketTypeId),
                ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Rule engine failed for TicketEntityUnlinked on ticket {TicketId}", ticket.Id);
        }

        // Both must be set before a release notification is sent; None and the still-held result
        // leave them null.
        if (result.Released is null || result.ReleasedState is null)
            return;

        // Notify clients when an entity is released back to its default state.
        try
        {
            await notifications.SendEntityStateChangedAsync(
                ticket.TenantId,
                new EntityStateChangedNotification(
                    result.Released.Id,
                    result.Released.EntityTypeId,
                    result.ReleasedState,
                    ticket.Id,
                    ticket.TicketNumber,
                    ticket.DisplayNumber),
                ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to broadcast EntityStateChanged for released entity {EntityId}", result.Released.Id);
        }

        // PreviousState is always set alongside Released by PrepareReleaseAsync; the check only
        // guards results built elsewhere.
        if (result.PreviousState is not null)
        {
            await EntityStateChangedEvent.PublishAfterCommitAsync(
                publisher, logger,
                result.Released, result.EntityTypeName!, result.PreviousState,
                ticket.BranchId, userId, ct);
        }
    }
}

/// <param name="StillHeldByAnotherTicket">True when another ticket's line (or an open timer) still pins the entity — nothing was released.</param>
/// <param name="Released">The entity whose state changed (tracked, unsaved), or null when nothing was released.</param>
/// <param name="ReleasedState">The state the entity now sits in (its workflow default).</param>
/// <param name="PreviousState">The state it left, for the EntityStateChangedEvent.</param>
/// <param name="EntityTypeName">English type name, for the rule-engine event.</param>
public sealed record TicketEntityReleaseResult(
    bool StillHeldByAnotherTicket,
    EntityInstance? Released,
    string? ReleasedState,
    string? PreviousState,
    string? EntityTypeName)
{
    /// <summary>
    /// Shared empty result; callers derive variants with a with-expression rather than mutating it.
    /// </summary>
    public static readonly TicketEntityReleaseResult None =
        new(false, null, null, null, null);
}
