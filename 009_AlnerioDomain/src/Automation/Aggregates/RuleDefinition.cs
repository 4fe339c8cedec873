/*
 * Models one tenant's automation rule: it is tied to an event type, carries a JSON conditions
 * string, and owns an ordered set of actions. Create checks the bootstrap key before building
 * anything, starts the rule enabled and stamps CreatedAt in UTC. Enable, Disable, UpdateConditions
 * and Update each stamp ModifiedAt; only Update refuses system rules. AddAction passes this rule's
 * Id to each new action, so the rule's Id must already be final when actions are added.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;

namespace Alnerio.Domain.Automation.Aggregates;

public class RuleDefinition : AggregateRoot, ITenantScoped
{
    public Guid TenantId { get; set; }
    public string Name { get; private set; } = string.Empty;
    public string EventType { get; private set; } = string.Empty;

    /// <summary>JSON-serialized filter tree evaluated before actions.</summary>
    public string ConditionsJson { get; private set; } = "{}";
    public bool IsEnabled { get; private set; } = true;
    public int SortOrder { get; private set; }
    public bool IsSystem { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? ModifiedAt { get; private set; }

    /// <summary>Stable key (e.g. "wf:delivery:status:printreceipt") linking a
    /// seeded rule to its template source; null for user-authored rules.</summary>
    public string? BootstrapKey { get; private set; }

    /// <summary>
    /// Owned list of actions; outside code reads it only through the read-only Actions wrapper and
    /// changes it through AddAction and ClearActions.
    /// </summary>
    private readonly List<RuleAction> _actions = new();
    public IReadOnlyList<RuleAction> Actions => _actions.AsReadOnly();

    private RuleDefinition() { }
    private RuleDefinition(Guid id) : base(id) { }

    public static RuleDefinition Create(
        Guid tenantId,
        string name,
        string eventType,
        string conditionsJson,
        int sortOrder,
        bool isSystem = false,
        Guid? id = default,
        string? bootstrapKey = null)
    {
        // Runs before construction, so a rejected key throws before any rule exists.
        Common.BootstrapKeys.EnsureValidOrNull(bootstrapKey);

        // With an id the rule takes that id; without one the parameterless constructor is used and
        // the base class decides the Id.
        var r = id.HasValue ? new RuleDefinition(id.Value) : new RuleDefinition();
        r.TenantId = tenantId;
        r.Name = name;
        r.EventType = eventType;
        r.ConditionsJson = conditionsJson;
        r.SortOrder = sortOrder;
        r.IsEnabled = true;
        r.IsSystem = isSystem;
        r.BootstrapKey = bootstrapKey;
        r.CreatedAt = DateTime.UtcNow;
        return r;
    }

    public void Enable()
    {
        IsEnabled = true;
        ModifiedAt = DateTime.UtcNow;
    }

    public void Disable()
    {
        IsEnabled = false;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>Replaces the rule's conditions tree.</summary>
    public void UpdateConditions(string conditionsJson)
    {
        ConditionsJson = conditionsJson;
        ModifiedAt = DateTime.UtcNow;
    }

    public void Update(string name, string eventType, string conditionsJson, int sortOrder, bool isEnabled)
    {
        if (IsSystem)
            throw new DomainException("SYSTEM_RULE", "System rules cannot be modified.");
        Name = name;
        EventType = eventType;
        ConditionsJson = conditionsJson;
        SortOrder = sortOrder;
        IsEnabled = isEnabled;
        ModifiedAt = DateTime.UtcNow;
    }

    public RuleAction AddAction(
        Guid tenantId,
        string actionType,
        string parametersJson,
        int sortOrder,
        string executionMode,
        bool continueOnError = true,
        Guid? id = default)
    {
        // Passes this rule's Id as the action's owner and forwards the optional id, then records
        // the action in the owned list.
        var action = RuleAction.Create(tenantId, Id, actionType, parametersJson, sortOrder, executionMode, continueOnError, id);
        _actions.Add(action);
        return action;
    }

    /// <summary>
    /// Unlike the other mutators, this leaves ModifiedAt unchanged.
    /// </summary>
    public void ClearActions() => _actions.Clear();
}
