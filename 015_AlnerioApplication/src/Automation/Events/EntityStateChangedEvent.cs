/*
 * Turns an entity instance's move from one named state to another into a rule-engine event. The
 * constructor copies tenant, branch and user into top-level properties and puts the entity details
 * and both state names into a property bag under dotted keys. PublishAfterCommitAsync builds that
 * event from the entity's own tenant, id, type id, name and current state, and publishes only when
 * the state really differs.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.Events;

public class EntityStateChangedEvent : IRuleEvent
{
    public string EventType => "EntityStateChanged";
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }
    /// <summary>
    /// Stamped once in UTC when the event object is built, not when it is published.
    /// </summary>
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, object> Properties { get; }

    public EntityStateChangedEvent(
        Guid tenantId,
        Guid branchId,
        Guid userId,
        Guid entityId,
        Guid entityTypeId,
        string entityTypeName,
        string entityName,
        string previousState,
        string newState)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;
        Properties = new Dictionary<string, object>
        {
            ["entity.id"] = entityId,
            ["entity.typeId"] = entityTypeId,
            ["entity.typeName"] = entityTypeName,
            ["entity.name"] = entityName,
            ["entity.previousState"] = previousState,
            ["entity.newState"] = newState
        };
    }

    /// <summary>
    /// Shared rule-engine publish for an optional entity instance state move. A failure is logged but swallowed: the state change must never fail the caller.
    /// </summary>
    public static async Task PublishAfterCommitAsync(
        IPublisher publisher,
        ILogger logger,
        EntityInstance entity,
        string entityTypeName,
        string previousState,
        Guid branchId,
        Guid userId,
        CancellationToken ct)
    {
        // The comparison is ordinal, so a change only in letter case, such as "Open" to "open",
        // still counts as a move and is published.
        if (string.Equals(previousState, entity.CurrentState, StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            // entity.CurrentState is read as the new state, so the entity must already hold its
            // new state when this runs; the caller supplies the state captured before the move.
            await publisher.Publish(
                new EntityStateChangedEvent(
                    entity.TenantId, branchId, userId,
                    entity.Id, entity.EntityTypeId, entityTypeName, entity.Name,
                    previousState, entity.CurrentState),
                ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex,
                "Rule engine event failed for EntityStateChanged on entity {EntityId}, proceeding",
                entity.Id);
        }
    }
}
