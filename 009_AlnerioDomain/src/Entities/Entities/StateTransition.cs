namespace Alnerio.Domain.Entities.Entities;

using Alnerio.Domain.Common;

/// <summary>
/// A permitted move between two states of the same EntityType. Deliberately holds
/// no validation logic of its own.
/// </summary>
public class StateTransition : Entity
{
    public string FromState { get; private set; } = string.Empty;
    public string ToState { get; private set; } = string.Empty;

    /// <summary>
    /// FromState and ToState are fixed when the transition is created; there is no mutator.
    /// </summary>
    internal StateTransition(Guid id, string fromState, string toState) : base(id)
    {
        FromState = fromState;
        ToState = toState;
    }

    private StateTransition() { } // EF Core
}
