using System.Text.Json;
using Alnerio.Application.Automation.Events;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Mediation;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.Actions;

/// <summary>
/// Built-in <c>UpdateEntityState</c> action handler. Targets the entity named by the
/// event, or else the entities attached to the firing ticket through
/// <see cref="Alnerio.Domain.POS.Entities.TicketEntityLink"/>, filters by the
/// declared <c>entityType</c> (use <c>"*"</c> to accept any attached entity), resolves the
/// new state on the entity's <see cref="EntityType"/>, and applies it through
/// <see cref="Alnerio.Domain.Entities.Aggregates.EntityInstance.SetState"/>.
///
/// <para>
/// On a successful transition, publishes
/// <see cref="EntityStateChangedEvent"/> via
/// <see cref="IPublisher.PublishAsync{TEvent}"/> so any other rule subscribed to the
/// <c>entity-state-changed</c> trigger can chain onto the change.
/// </para>
///
/// <para>
/// Missing entity link on the ticket: logged at debug level, returns without error —
/// the rule is a no-op for tickets that did not attach the configured entity type.
/// </para>
/// </summary>
public partial class UpdateEntityStateActionHandler : IRuleActionHandler
{
    /// <inheritdoc />
    public string ActionType => "UpdateEntityState";

    /// <summary>The <c>newState</c> that names the entity type's own default state.</summary>
    public const string DefaultStateToken = "@default";

    /// <inheritdoc />
    public ActionExecutionMode ExecutionMode => ActionExecutionMode.Transactional;

    /// <inheritdoc />
    public RuleActionReplay Replay => RuleActionReplay.Skip;

    /// <inheritdoc />
    public async Task ExecuteAsync(RuleActionContext context, CancellationToken ct)
    {
        // This cast throws if "ticket.id" is missing or is not a boxed Guid, so the action can
        // only run on events that carry a ticket.
        var ticketId = (Guid)context.Event.Properties["ticket.id"];
        var db = context.Services.GetRequiredService<ITenantDbContext>();
        // GetProperty throws when the parameter is absent. The null check only covers a parameter
        // that is present but set to JSON null.
        var entityType = context.Parameters.GetProperty("entityType").GetString()
                         ?? throw new InvalidOperationException("UpdateEntityState action requires 'entityType' parameter.");
        var newState = context.Parameters.GetProperty("newState").GetString()
                       ?? throw new InvalidOperationException("UpdateEntityState action requires 'newState' parameter.");

        // When the event names an entity, that entity is the target; anything else
        // falls back to the entities linked to the ticket.
        List<Guid> targetEntityIds;
        // The event's entity is used only when "entity.id" holds a Guid. A missing key or a value
        // of any other type falls through to the ticket's links.
        if (context.Event.Properties.TryGetValue("entity.id", out var rawEntityId)
            && rawEntityId is Guid addressedEntityId)
        {
            context.Event.Properties.TryGetValue("entity.typeName", out var entityTypeName);
            // A missing or non-string "entity.typeName" never matches a named entityType, so the
            // rule skips the event unless it is scoped to "*".
            if (entityType != "*" &&
                entityTypeName as string != entityType)
            {
                context.Logger.LogDebug(
                    "Event names entity {EntityId} of type '{EventTypeName}' on ticket {TicketId}, but the rule is scoped to '{EntityType}'; skipping UpdateEntityState",
                    addressedEntityId, entityTypeName, ticketId, entityType);
                return;
            }

            targetEntityIds = new List<Guid> { addressedEntityId };
        }
        else
        {
            // Resolve the target entities via the TicketEntityLink join; duplicate
            // links onto the same entity are collapsed in memory.
            var linkQuery = db.TicketEntityLinks
                .AsNoTracking()
                .Where(l => l.TicketId == ticketId);
            if (entityType != "*")
            {
                linkQuery = linkQuery.Where(l => l.EntityTypeName == entityType);
            }

            // Ordering by link id keeps the processing order stable from run to run. Distinct
            // keeps the first occurrence, so an entity linked twice is updated and announced only
            // once.
            targetEntityIds = (await linkQuery.OrderBy(l => l.Id).Select(l => l.EntityId).ToListAsync(ct))
                .Distinct()
                .ToList();
        }

        // An empty list here means either no matching links or no entity linked at all. Both cases
        // end without error and without a save.
        if (targetEntityIds.Count == 0)
        {
            context.Logger.LogDebug(
                "No entity of type '{EntityType}' linked to ticket {TicketId}, skipping UpdateEntityState",
                entityType, ticketId);
            return;
        }

        var applied = new List<(EntityInstance Entity, EntityType Type, string PreviousState, string NewState)>();
        foreach (var targetEntityId in targetEntityIds)
        {
            // The entity is loaded with tracking because SetState changes it and SaveChangesAsync
            // has to see that change. The type is read-only, so it is loaded with AsNoTracking.
            var entity = await db.EntityInstances
                .FirstOrDefaultAsync(e => e.Id == targetEntityId, ct);

            if (entity is null)
            {
                context.Logger.LogWarning(
                    "Entity instance {EntityId} not found, skipping UpdateEntityState",
                    targetEntityId);
                continue;
            }

            var type = await db.EntityTypes
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == entity.EntityTypeId, ct);

            if (type is null)
            {
                context.Logger.LogWarning(
                    "Entity type {EntityTypeId} of entity {EntityId} not found, skipping UpdateEntityState",
                    entity.EntityTypeId, entity.Id);
                continue;
            }

            // DefaultStateToken lets a rule ask for "whatever this type calls its default" without
            // naming the state, so one rule can serve entity types whose default states are named
            // differently.
            var resolvedState = newState == DefaultStateToken ? type.DefaultState : newState;

            // Moving an entity back to its default state frees it, so this is skipped while
            // another live ticket or a running session still holds the entity. Moves to any other
            // state go ahead no matter who else holds it.
            if (resolvedState == type.DefaultState
                && await TicketEntityRelease.IsHeldElsewhereAsync(db, entity.Id, ticketId, ct))
            {
                context.Logger.LogInformation(
                    "Entity '{EntityName}' is still held by another live ticket or a running session; ticket {TicketId} leaves it in '{State}'",
                    entity.Name, ticketId, entity.CurrentState);
                continue;
            }

            var previousState = entity.CurrentState;
            try
            {
                entity.SetState(resolvedState, type);
            }
            catch (Domain.Common.DomainException ex)
            {
                // The configured state may not be one the entity type declares. Letting
                // this escape would fail the whole event, so the entity is left as it is
                // and the action is marked as skipped.
                context.Logger.LogWarning(
                    "Rule asked for state '{NewState}' on entity '{EntityName}', but type '{TypeName}' only declares [{DeclaredStates}]; entity left in '{PreviousState}' ({Code})",
                    resolvedState, entity.Name, type.NameEn,
                    string.Join(", ", type.DeclaredStateNames()),
                    previousState, ex.Code);
                // Skip records the code on the context. The loop still continues, so other targets
                // can still be applied in the same run.
                context.Skip(ex.Code);
                continue;
            }

            applied.Add((entity, type, previousState, resolvedState));
        }

        // When nothing was applied, there is nothing to save or publish.
        if (applied.Count == 0)
        {
            return;
        }

        // One save commits every applied transition together. Events and notifications follow only
        // after the save, so subscribers never see a state that was not stored.
        await db.SaveChangesAsync(ct);

        // Resolve the ticket row once for the notification stamp; a projection
        // keeps the read narrow.
        var ticketRow = await db.Tickets
            .AsNoTracking()
            .Where(t => t.Id == ticketId)
            .Select(t => new { t.TicketNumber, t.DisplayNumber })
            .FirstOrDefaultAsync(ct);
        // ticketRow is null when the ticket row is missing. The notification then goes out with
        // null ticket numbers instead of failing.
        var ticketSnapshot = ticketRow;

        foreach (var (entity, type, previousState, resolvedState) in applied)
        {
            context.Logger.LogInformation(
                "Updated entity '{EntityName}' ({EntityType}) state from '{PreviousState}' to '{NewState}' for ticket {TicketId}",
                entity.Name, entityType, previousState, resolvedState, ticketId);

            // One event is published per applied entity, carrying the previous state, so a chained
            // rule can react to each transition separately.
            await EntityStateChangedEvent.PublishAfterCommitAsync(
                context.Services.GetRequiredService<IPublisher>(),
                context.Logger,
                entity,
                type.NameEn,
                previousState,
                context.Event.BranchId,
                context.Event.UserId,
                ct);

            // Tell subscribers about the server-side change so views showing the
            // entity repaint on their own. Best effort — a failed broadcast must
            // not unwind the transition that just committed.
            try
            {
                // The notification goes to the entity's own tenant. A failure is logged and the
                // loop moves on to the remaining entities.
                await context.Services.GetRequiredService<IUserNotificationService>()
                    .SendEntityStateChangedAsync(entity.TenantId, new EntityStateChangedNotification(
                        EntityId: entity.Id,
                        EntityTypeId: entity.EntityTypeId,
                        NewState: resolvedState,
                        TicketId: ticketId,
                        TicketNumber: ticketSnapshot?.TicketNumber,
                        TicketDisplayNumber: ticketSnapshot?.DisplayNumber), ct);
            }
            catch (Exception ex)
            {
                context.Logger.LogWarning(ex,
                    "Failed to broadcast EntityStateChanged notification for entity {EntityId}",
                    entity.Id);
            }
        }
    }
}
