using System.Text.Json;
using Alnerio.Domain.Common;
using Alnerio.RuleEngine.Engine;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// Stored payload for one deferred rule action: the scope, the originating event's data
/// and facts, the queued action itself, and its dispatch depth and ancestor rule chain.
/// </summary>
public sealed record RuleActionPayloadV1(
    DeferredScope Scope,
    Guid? TicketId,
    Guid EventInstanceId,
    Guid? SourceDeferredEventId,
    string EventType,
    DateTimeOffset OccurredAt,
    // Each fact keeps its stored kind so ToEvent can restore its value.
    Dictionary<string, RuleFact> Facts,
    QueuedRuleAction Action,
    int Depth,
    Guid[] Ancestors) : IDeferredPayload
{
    /// <summary>Rebuilds the event this payload encodes, restoring every stored fact
    /// as an event property.</summary>
    public IRuleEvent ToEvent()
    {
        // Each fact goes back to a value of its stored kind, so rules that test the rebuilt event
        // see the same types as on the original.
        var properties = Facts.ToDictionary(p => p.Key, p => p.Value.Restore());
        // Tenant, branch and user come from the stored scope, not from whoever runs the deferred
        // item.
        return new StoredRuleEvent(EventType, Scope.TenantId, Scope.BranchId, Scope.UserId, OccurredAt, properties);
    }

    private sealed record StoredRuleEvent(
        string EventType,
        Guid TenantId,
        Guid BranchId,
        Guid UserId,
        DateTimeOffset OccurredAt,
        IReadOnlyDictionary<string, object> Properties) : IRuleEvent;
}
