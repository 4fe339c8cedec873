namespace Alnerio.Domain.Common;

/// <summary>
/// A domain event that carries its own context as a flat dictionary, so
/// handlers and the rule engine read ONE shape for every event.
/// </summary>
public interface IRuleEvent : IDomainEvent
{
    /// <summary>
    /// The rule name used to match a RuleDefinition's EventType.
    /// </summary>
    string EventType { get; }
    Guid TenantId { get; }
    Guid BranchId { get; }
    Guid UserId { get; }

    /// <summary>
    /// The event's domain state and its caller context combined - the
    /// dictionary the rule engine evaluates against.
    /// </summary>
    IReadOnlyDictionary<string, object> Properties { get; }
}
