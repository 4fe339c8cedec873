using Alnerio.Application.Automation.Events;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Deferred;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Notifications;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Application.Settings.Behaviour;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Reopens a closed ticket by transitioning its state from "Closed" back to "Open".
/// A reason is required.
///
/// <para>Inventory safety:</para>
/// <list type="bullet">
/// <item><description>
/// The places this ticket was linked to are re-occupied in the same store
/// transaction as the return to Open. A place another ticket holds by now
/// is not re-occupied; the held-entity policy below decides its fate.
/// </description></item>
/// <item><description>
/// A ticket with processed, restockable customer returns cannot be reopened:
/// those returns put stock back on the shelf that no ticket is settled for
/// any longer.
/// </description></item>
/// </list>
///
/// <para>Held-entity policy: before re-occupying the places the handler checks
/// whether another open ticket holds one of them. If so, the request's answer
/// (or, without one, the shop's policy) decides: "share" keeps the link, so
/// both tickets hold the place; "without" drops this ticket's link to it,
/// reopening with just the order. Without an answer the reopen is refused
/// with <c>REOPEN_ENTITY_HELD</c> and the holders listed.</para>
/// </summary>
public class ReopenTicketCommandHandler : IRequestHandler<ReopenTicketCommand, TicketDto>
{
    /// <summary>The state a re-occupied place is put in.</summary>
    public const string OccupiedState = "Occupied";

    private readonly ITenantDbContext db;
    private readonly ICurrentTenantService tenant;
    private readonly IPublisher publisher;
    private readonly TicketStatusFollow follow;
    private readonly IUserNotificationService notifications;
    private readonly DeferredEvents deferred;
    private readonly ILogger<ReopenTicketCommandHandler> logger;

    public ReopenTicketCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        IPublisher publisher,
        TicketStatusFollow follow,
        IUserNotificationService notifications,
        DeferredEvents deferred,
        ILogger<ReopenTicketCommandHandler> logger)
    {
        this.db = db;
        this.tenant = tenant;
        this.publisher = publisher;
        this.follow = follow;
        this.notifications = notifications;
        this.deferred = deferred;
        this.logger = logger;
    }

    public async Task<TicketDto> Handle(ReopenTicketCommand request, CancellationToken ct)
    {
        logger.LogInformation("Reopening ticket {TicketId}", request.TicketId);

        // Read untracked; this snapshot is only for checks and the event payload, while the state
        // change itself is made by the conditional update below.
        var ticket = await db.Tickets
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException(nameof(Ticket), request.TicketId);

        if (ticket.State != "Closed")
        {
            throw new Domain.Common.DomainException("TICKET_NOT_CLOSED",
                "Only closed tickets can be reopened.");
        }

        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            throw new Domain.Common.DomainException("REOPEN_REASON_REQUIRED",
                "A reason is required to reopen a ticket.");
        }

        // Only returns that are both restockable and processed block the reopen; pending or
        // non-restockable returns do not.
        if (await db.CustomerReturns.AsNoTracking().AnyAsync(
            r => r.TicketId == request.TicketId && r.IsRestockable && r.Status == "Processed", ct))
        {
            throw new Domain.Common.DomainException("TICKET_HAS_PROCESSED_RETURNS",
                "This ticket has processed returns that put stock back on the shelf; it cannot be reopened.");
        }

        var previousState = ticket.State;

        // Null is allowed and means "no answer"; any other value is refused before any link is
        // read.
        if (request.HeldEntities is not null && request.HeldEntities is not ("share" or "without"))
        {
            throw new Domain.Common.DomainException("REOPEN_HELD_ENTITIES_INVALID",
                "Answer 'share' or 'without'.");
        }

        var links = await db.TicketEntityLinks.AsNoTracking()
            .Where(l => l.TicketId == request.TicketId)
            .OrderBy(l => l.Id)
            .ToListAsync(ct);

        // Every place this ticket held that somebody else holds by now: the policy decides its fate
        var heldLinks = new List<TicketEntityLink>();
        foreach (var link in links)
        {
            // Checked one link at a time; a ticket with many links costs one query each.
            if (await TicketEntityRelease.IsHeldElsewhereAsync(db, link.EntityId, request.TicketId, ct))
            {
                heldLinks.Add(link);
            }
        }

        var held = request.HeldEntities;
        // The request's own answer wins; the shop policy is consulted only when the request gave
        // none and some place is actually held.
        if (heldLinks.Count > 0 && held is null)
        {
            var policy = (await ShopBehaviour.LoadAsync(db, tenant.TenantId, ct)).ReopenHeldEntitiesPolicy;
            // Any policy value other than "share" or "without" maps to null, which leads to the
            // refusal below.
            held = policy switch
            {
                "share" => "share",
                "without" => "without",
                _ => null,
            };
        }

        // No answer from either source: refuse rather than silently share or drop a place.
        if (heldLinks.Count > 0 && held is null)
        {
            throw await HeldEntitiesRefusalAsync(request.TicketId, heldLinks, ct);
        }

        // Example: links A, B, C with B held and answer "without" gives releasedLinkIds [B.Id] and
        // freeEntityIds for A and C only.
        var releasedLinkIds = held == "without" ? heldLinks.Select(l => l.Id).ToList() : [];
        // Distinct because two links may point at the same place; it is re-occupied once.
        var freeEntityIds = links.Where(l => !heldLinks.Contains(l)).Select(l => l.EntityId).Distinct().ToList();
        var reoccupied = new List<(EntityInstance Entity, string TypeName, string Previous)>();
        FollowOutcome followed;

        // The store transaction begun or joined here may be null (joined an outer one), so commit
        // happens only when this call owns it; an outer caller then decides the commit for
        // everything below.
        await using (var tx = await StoreTransactions.BeginOrJoinAsync(db, ct))
        {
            // Atomic compare-and-swap: claim the reopen only when the ticket is STILL closed.
            //
            // A plain "load, check, update, save" would let two concurrent reopen requests both read
            // the same Closed snapshot and both run every follow-up effect. The WHERE predicate
            // makes exactly one true reopen win; the loser reloads the now-Open ticket and performs no
            // side effects. (`follow.ForReopenAsync` runs INSIDE the winning branch only.)
            var reopenedRows = await db.Tickets
                .Where(t => t.Id == request.TicketId && t.State == "Closed")
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(t => t.State, "Open")
                    .SetProperty(t => t.ClosedAt, (DateTime?)null),
                    ct);

            // Zero rows means the ticket left Closed between the first read and this update; the
            // loser returns the current ticket without touching links, places or events.
            if (reopenedRows == 0)
            {
                logger.LogInformation("Ticket {TicketId} was reopened by a concurrent request; skipping duplicate side effects", request.TicketId);
                return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
            }

            // Runs only in the winning branch; its outcome is handed to AfterCommitAsync once the
            // transaction has closed.
            followed = await follow.ForReopenAsync(request.TicketId, tenant.UserId, ct);

            var reopened = await db.Tickets
                .Include(t => t.OrderLines)
                    .ThenInclude(o => o.Modifiers)
                .Include(t => t.OrderLines)
                    .ThenInclude(o => o.RecipeCustomizations)
                .Include(t => t.Payments)
                .Include(t => t.Calculations)
                .Include(t => t.EntityLinks)
                .Include(t => t.Tags)
                .AsSplitQuery()
                .AsNoTracking()
                .FirstAsync(t => t.Id == request.TicketId, ct);

            // Backfill for tickets closed before the receipts bookkeeping existed: without a baseline
            // every later add-on receipt would look like a first receipt — duplicating the lines the
            // guest already has.
            await Printing.Issuance.LegacyReceipts.EnsureBaselineAsync(db,
                reopened, tenant.UserId, tenant.TerminalId, null, DateTime.UtcNow, ct);

            // Only the "without" answer fills releasedLinkIds; under "share" held links stay, and
            // those places are also left out of re-occupation because freeEntityIds excludes them.
            if (releasedLinkIds.Count > 0)
            {
                // "Without": hand the held place to whoever took it (the other ticket keeps its own
                // link to it, so that ticket is unaffected) and drop this ticket's link to it.
                await db.TicketEntityLinks
                    .Where(l => l.TicketId == request.TicketId && releasedLinkIds.Contains(l.Id))
                    .ExecuteDeleteAsync(ct);
                // The entry link may be one of the deleted links; clearing it keeps the ticket
                // from pointing at a link that no longer exists.
                await db.Tickets
                    .Where(t => t.Id == request.TicketId && t.EntryEntityLinkId != null && releasedLinkIds.Contains(t.EntryEntityLinkId.Value))
                    .ExecuteUpdateAsync(setters => setters.SetProperty(t => t.EntryEntityLinkId, (Guid?)null), ct);
            }

            // Re-occupation shares the transaction with the reopen, so a failure here rolls the
            // ticket back to Closed when this handler owns the transaction.
            reoccupied = await ReoccupyAsync(freeEntityIds, ct);

            if (tx is not null)
            {
                await tx.CommitAsync(ct);
            }
        }

        // Notifications and events run after the commit so listeners never see a place occupied by
        // a reopen that was rolled back.
        foreach (var (entity, typeName, previous) in reoccupied)
        {
            await AfterReoccupyAsync(ticket, entity, typeName, previous, ct);
        }

        // Built from the snapshot read before the update, so previousState is always "Closed" and
        // totals reflect the ticket as it was closed.
        await deferred.PublishOrDeferAsync(new TicketStateChangedPayloadV1(
            new DeferredScope(ticket.TenantId, ticket.BranchId, tenant.UserId, tenant.TerminalId),
            ticket.Id, previousState, "Open",
            ticket.GrandTotal, ticket.TotalPaid, ticket.Currency, false, ticket.DepartmentId, ticket.TicketTypeId, false), ct);

        await follow.AfterCommitAsync(followed, tenant.TerminalId, ct);

        logger.LogInformation("Ticket {TicketId} reopened successfully", request.TicketId);
        return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
    }

    /// <summary>
    /// Re-occupies the given places: only those whose type declares an
    /// <c>Occupied</c> state and that are not occupied already.
    /// </summary>
    private async Task<List<(EntityInstance Entity, string TypeName, string Previous)>> ReoccupyAsync(
        List<Guid> entityIds, CancellationToken ct)
    {
        var changed = new List<(EntityInstance, string, string)>();
        if (entityIds.Count == 0)
        {
            return changed;
        }

        var entities = await db.EntityInstances.Where(e => entityIds.Contains(e.Id)).ToListAsync(ct);
        var typeIds = entities.Select(e => e.EntityTypeId).Distinct().ToList();
        var types = await db.EntityTypes.AsNoTracking().Where(t => typeIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);

        foreach (var entity in entities)
        {
            // Skipped without error: places whose type is missing, which lack an Occupied state,
            // or which are already occupied; none of these get an event.
            if (!types.TryGetValue(entity.EntityTypeId, out var type)
                || entity.CurrentState == OccupiedState
                || !type.DeclaredStateNames().Contains(OccupiedState))
            {
                continue;
            }

            // Kept so the state-change event can report where the place came from.
            var previous = entity.CurrentState;
            entity.SetState(OccupiedState, type);
            changed.Add((entity, type.NameEn, previous));
        }

        if (changed.Count > 0)
        {
            // Saved only when something changed, avoiding an empty round trip.
            await db.SaveChangesAsync(ct);
        }

        return changed;
    }

    /// <summary>
    /// Broadcasts the re-occupation and emits <c>EntityStateChanged</c> for the
    /// re-occupied place. This fires at once, right after the reopen commit.
    /// </summary>
    private async Task AfterReoccupyAsync(Ticket ticket, EntityInstance entity, string typeName, string previous, CancellationToken ct)
    {
        // A failed broadcast is logged and swallowed: the reopen is already committed and must not
        // be reported as failed.
        try
        {
            await notifications.SendEntityStateChangedAsync(ticket.TenantId, new EntityStateChangedNotification(
                entity.Id, entity.EntityTypeId, OccupiedState, ticket.Id, ticket.TicketNumber, ticket.DisplayNumber), ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to broadcast EntityStateChanged for re-occupied entity {EntityId}", entity.Id);
        }

        await EntityStateChangedEvent.PublishAfterCommitAsync(publisher, logger, entity, typeName, previous, ticket.BranchId, tenant.UserId, ct);
    }

    /// <summary>
    /// Builds the <c>REOPEN_ENTITY_HELD</c> refusal: each held place with the
    /// numbers of the open tickets that hold it now.
    /// </summary>
    private async Task<Domain.Common.DomainException> HeldEntitiesRefusalAsync(Guid ticketId, List<TicketEntityLink> held, CancellationToken ct)
    {
        var entityIds = held.Select(l => l.EntityId).Distinct().ToList();

        // Open holders only: Closed and Voided tickets no longer count as holding a place.
        var holders = await (
            from link in db.TicketEntityLinks.AsNoTracking()
            join other in db.Tickets.AsNoTracking() on link.TicketId equals other.Id
            where entityIds.Contains(link.EntityId)
                && link.TicketId != ticketId
                && other.State != "Closed"
                && other.State != "Voided"
            select new { link.EntityId, other.DisplayNumber, other.TicketNumber })
            .ToListAsync(ct);

        var entities = held
            .GroupBy(l => l.EntityId)
            .Select(g => new
            {
                EntityId = g.Key,
                g.First().EntityName,
                Tickets = holders
                    .Where(h => h.EntityId == g.Key)
                    .Select(h => string.IsNullOrEmpty(h.DisplayNumber) ? h.TicketNumber.ToString() : h.DisplayNumber)
                    .Distinct()
                    .ToList(),
            })
            .ToList();

        return new Domain.Common.DomainException("REOPEN_ENTITY_HELD",
            "Another ticket now holds a place this ticket held: share it, or reopen without it.")
        {
            Details = new { Entities = entities },
        };
    }
}
