/*
 * Moves an open ticket onto another entity instance by replacing its link of the target's entity
 * type, then frees the entity it left when no other open ticket still uses it. Handle reads the
 * ticket untracked and checks that the target exists in the ticket's tenant, is active and is not
 * held by another open ticket. If the ticket is already on the target, it returns early. The link
 * change and the freed entity's state change are saved together in one SaveChangesAsync.
 * Notifications and automation events follow that commit, and the result is the ticket reloaded as
 * a DTO.
 */
using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Transfers an open ticket to a different entity (table, cabin, etc.).
/// The previous source entity is released back to its type's default state
/// when no other open ticket is linked to it.
/// </summary>
public class TransferTicketCommandHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    IUserNotificationService notifications,
    IPublisher publisher,
    ILogger<TransferTicketCommandHandler> logger) : IRequestHandler<TransferTicketCommand, TicketDto>
{
    public async Task<TicketDto> Handle(TransferTicketCommand request, CancellationToken ct)
    {
        logger.LogInformation("Transferring ticket {TicketId} to entity {TargetEntityId}",
            request.TicketId, request.TargetEntityInstanceId);

        // The ticket is read untracked because it is never modified here; its fields only feed the
        // queries, the new link and the event payloads.
        var ticket = await db.Tickets.AsNoTracking().FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException(nameof(Ticket), request.TicketId);

        // This runs before the target is resolved, so a ticket it rejects causes no further
        // queries.
        TicketOperations.EnsureNotClosedOrVoided(ticket);

        // ── Resolve + validate target ────────────────────────────────
        var target = await (
            from i in db.EntityInstances.AsNoTracking()
            join tp in db.EntityTypes.AsNoTracking() on i.EntityTypeId equals tp.Id
            where i.Id == request.TargetEntityInstanceId
                && i.TenantId == ticket.TenantId
            select new { Instance = i, TypeNameEn = tp.NameEn, TypeNameAr = tp.NameAr })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(EntityInstance), request.TargetEntityInstanceId);

        // This runs after the lookup, so a missing target gives NotFound while a present but
        // inactive one gives a domain error.
        if (!target.Instance.IsActive)
            throw new DomainException("TARGET_ENTITY_INACTIVE", "Target is not active.");

        // ── Guard: target not owned by another open ticket ──────────
        var ownedByOtherTicket = await (
            from link in db.TicketEntityLinks.AsNoTracking()
            join other in db.Tickets.AsNoTracking() on link.TicketId equals other.Id
            where link.EntityId == request.TargetEntityInstanceId
                && link.TicketId != request.TicketId
                && link.TenantId == ticket.TenantId
                && other.State != "Closed"
                && other.State != "Voided"
            select link.Id)
            .AnyAsync(ct);

        // Links of this same ticket are excluded from the check, so a ticket already on the target
        // passes here and reaches the same-target shortcut below.
        if (ownedByOtherTicket)
            throw new DomainException("TARGET_ENTITY_OCCUPIED", "Target is already linked to another open ticket.");

        // The target's type selects which of the ticket's links is replaced, so a ticket can hold
        // one link per entity type at the same time.
        var newTypeId = target.Instance.EntityTypeId;

        // ── Load source link ────────────────────────────────────────
        var sourceLink = await TicketEntityLinkLookup.FindOfTypeAsync(db, request.TicketId, newTypeId, ct);

        // ── Same-target shortcut ────────────────────────────────────
        if (sourceLink is not null && sourceLink.EntityId == request.TargetEntityInstanceId)
        {
            // Backfill EntityTypeId on pre-migration rows
            if (sourceLink.EntityTypeId != newTypeId)
            {
                // A stored type that differs is overwritten, and only then is anything saved; a
                // matching row leaves the database untouched.
                sourceLink.EntityTypeId = newTypeId;
                await db.SaveChangesAsync(ct);
            }
            logger.LogInformation("Ticket {TicketId} already on entity {EntityId}, no-op",
                request.TicketId, request.TargetEntityInstanceId);
            // This path releases nothing and publishes no events.
            return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
        }

        // ── Guard: no running timer on the source entity ────────────
        var previousEntityId = sourceLink?.EntityId;
        // The timer guard checks only the entity being left, and is skipped when the ticket had no
        // link of this type.
        if (previousEntityId.HasValue)
            await TicketTimerGuards.EnsureStationNotRunningAsync(db, request.TicketId, [previousEntityId.Value], ct);

        // ── Replace the link with the new target (one link per type) ─
        var departingName = sourceLink?.EntityName;
        // With no source link, the target's English type name is used, both on the new link row
        // and in the linked event.
        var departingTypeName = sourceLink?.EntityTypeName ?? target.TypeNameEn;

        if (sourceLink is not null)
        {
            // The existing row is repointed in place, which keeps exactly one link row for this
            // type.
            sourceLink.EntityId = request.TargetEntityInstanceId;
            sourceLink.EntityName = target.Instance.Name;
            sourceLink.EntityTypeId = newTypeId;
        }
        else
        {
            // With no link of this type, the ticket gains a new link and there is no source entity
            // to release later.
            db.TicketEntityLinks.Add(new TicketEntityLink(
                ticket.TenantId, ticket.Id, request.TargetEntityInstanceId,
                departingTypeName, target.Instance.Name, newTypeId));
        }

        // ── Release source entity back to its default state ─────────
        EntityInstance? released = null;
        // toState stays null unless a state change is actually made; it gates the notification and
        // the "released" flag in the final log.
        string? toState = null;
        string? oldReleasedState = null;
        string releasedTypeName = string.Empty;

        if (previousEntityId.HasValue)
        {
            var sourceId = previousEntityId.Value;
            // This query reads the database before the save, where this ticket's link still points
            // at the source, so excluding ticket.Id stops the ticket from counting itself as an
            // occupant.
            var othersOnSource = await (
                from link in db.TicketEntityLinks.AsNoTracking()
                join other in db.Tickets.AsNoTracking() on link.TicketId equals other.Id
                where link.EntityId == sourceId
                    && link.TicketId != ticket.Id
                    && other.State != "Closed"
                    && other.State != "Voided"
                select link.Id)
                .AnyAsync(ct);

            if (!othersOnSource)
            {
                // The entity is loaded with tracking, so the SetState call below is written by the
                // save that follows.
                released = await db.EntityInstances.FirstOrDefaultAsync(e => e.Id == sourceId, ct);

                if (released is not null)
                {
                    var et = await db.EntityTypes.AsNoTracking()
                        .FirstOrDefaultAsync(et => et.Id == released.EntityTypeId, ct);

                    // The entity is reset only when its type has a non-blank default that differs
                    // from the current state. For example, "Occupied" with default "Available"
                    // becomes "Available", while an entity already "Available" is left alone and
                    // triggers no notification.
                    if (et is not null && !string.IsNullOrWhiteSpace(et.DefaultState)
                        && released.CurrentState != et.DefaultState)
                    {
                        oldReleasedState = released.CurrentState;
                        releasedTypeName = et.NameEn;
                        released.SetState(et.DefaultState, et);
                        toState = et.DefaultState;
                    }
                }
            }
        }

        // One save commits the link change and the release together.
        await db.SaveChangesAsync(ct);

        if (released is not null && toState is not null)
        {
            try
            {
                // The transfer is already committed at this point, so a broadcast failure is
                // logged instead of thrown.
                await notifications.SendEntityStateChangedAsync(ticket.TenantId,
                    new EntityStateChangedNotification(
                        released.Id, released.EntityTypeId, toState,
                        ticket.Id, ticket.TicketNumber, ticket.DisplayNumber), ct);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to broadcast EntityStateChanged for released entity {EntityId}",
                    released.Id);
            }

            if (oldReleasedState is not null)
            {
                await EntityStateChangedEvent.PublishAfterCommitAsync(
                    publisher, logger, released,
                    releasedTypeName,
                    oldReleasedState, ticket.BranchId, tenant.UserId, ct);
            }
        }

        // ── Automation events ───────────────────────────────────────
        if (previousEntityId.HasValue)
        {
            try
            {
                // The unlinked event is raised only when the ticket actually left an entity; a
                // null departing name is sent as empty.
                await publisher.Publish(new TicketEntityUnlinkedEvent(ticket.Id, ticket.TenantId, ticket.BranchId,
                    tenant.UserId, previousEntityId.Value, departingTypeName,
                    departingName ?? string.Empty, ticket.DepartmentId, ticket.TicketTypeId), ct);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Rule engine failed for TicketEntityUnlinked on ticket {TicketId}",
                    request.TicketId);
            }
        }

        try
        {
            // The linked event is always published, after any unlinked event, and its failure is
            // only logged.
            await publisher.Publish(new TicketEntityLinkedEvent(ticket.Id, ticket.TenantId, ticket.BranchId,
                tenant.UserId, request.TargetEntityInstanceId, departingTypeName, target.Instance.Name,
                ticket.DepartmentId, ticket.TicketTypeId), ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Rule engine failed for TicketEntityLinked on ticket {TicketId}",
                request.TicketId);
        }

        logger.LogInformation(
            "Ticket {TicketId} transferred from {SourceEntityId} to {TargetEntityId}, source released {Released}",
            request.TicketId, previousEntityId, request.TargetEntityInstanceId, toState is not null);

        // The ticket is reloaded so the DTO reflects the saved links rather than the untracked
        // copy read at the start.
        return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
    }
}
