namespace Alnerio.Domain.Entities.Aggregates;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

/// <summary>
/// An actual entity instance (e.g., a particular employee).
/// Belongs to a specific EntityType and holds field values.
/// </summary>
public class EntityInstance : AggregateRoot, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid EntityTypeId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string CurrentState { get; private set; } = string.Empty;
    public string FieldValuesJson { get; set; } = "{}";
    public bool IsActive { get; private set; }
    public DateTime CreatedAt { get; set; }

    private EntityInstance() { } // EF Core

    public static EntityInstance Create(Guid tenantId, Guid entityTypeId, string name, string initialState)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("ENTITY_NAME_EMPTY", "Entity name cannot be empty.");

        return new EntityInstance
        {
            TenantId = tenantId,
            EntityTypeId = entityTypeId,
            Name = name,
            CurrentState = initialState,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Sets any state by name — one check, no move graph. The entity's type must
    /// declare the state; otherwise the change is refused.
    /// </summary>
    public void SetState(string newState, EntityType entityType)
    {
        // Checking the type id first keeps one type's state list from being used to approve a
        // state on an entity of another type.
        if (entityType.Id != EntityTypeId)
            throw new DomainException(
                "ENTITY_TYPE_MISMATCH",
                $"Entity '{Name}' belongs to type {EntityTypeId}, not {entityType.Id}.");

        if (string.IsNullOrWhiteSpace(newState))
            throw new DomainException("ENTITY_STATE_EMPTY", "Entity state cannot be empty.");

        if (!entityType.AcceptsState(newState))
            throw new DomainException(
                "ENTITY_STATE_UNDECLARED",
                $"Entity type '{entityType.NameEn}' does not declare a state named '{newState}'.") { Details = new { state = newState } };

        CurrentState = newState;
    }

    /// <summary>Compare-and-set from the current state; kept for callers that want an explicit source.</summary>
    public void ChangeState(string fromState, string toState)
    {
        // The comparison is ordinal and case-sensitive, and toState is not checked against the
        // type's declared states.
        if (CurrentState != fromState)
            throw new DomainException(
                "STATE_MISMATCH",
                $"Entity is in state '{CurrentState}', not '{fromState}'.");

        CurrentState = toState;
    }

    public void Update(string name, string fieldValuesJson)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("ENTITY_NAME_EMPTY", "Entity name cannot be empty.");
        Name = name;
        // The JSON is stored unparsed; it is not checked against the type's custom field
        // definitions.
        FieldValuesJson = fieldValuesJson;
    }

    public void Activate() => IsActive = true;
    public void Deactivate() => IsActive = false;
}
