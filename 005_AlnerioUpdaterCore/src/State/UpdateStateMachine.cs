namespace Alnerio.Updater.Core.State;

/// <summary>
/// Total transition table for the update pipeline.
/// No edge may exist that bypasses Verified: every path to Committed passes
/// through it.
/// </summary>
public static class UpdateStateMachine
{
    /// <summary>
    /// Every non-terminal state can go to Failed or Quarantined; the only forward path is
    /// Downloaded, Verified, HandedOff, Applying, BootVerified, Committed.
    /// </summary>
    private static readonly IReadOnlyDictionary<UpdateState, UpdateState[]> Edges =
        new Dictionary<UpdateState, UpdateState[]>
        {
            [UpdateState.Downloaded] =
            [
                UpdateState.Verified,
                UpdateState.Failed,
                UpdateState.Quarantined,
            ],
            [UpdateState.Verified] =
            [
                UpdateState.HandedOff,
                UpdateState.Failed,
                UpdateState.Quarantined,
            ],
            [UpdateState.HandedOff] =
            [
                UpdateState.Applying,
                UpdateState.Failed,
                UpdateState.Quarantined,
            ],
            [UpdateState.Applying] =
            [
                UpdateState.BootVerified,
                UpdateState.Failed,
                UpdateState.Quarantined,
            ],
            [UpdateState.BootVerified] =
            [
                UpdateState.Committed,
                UpdateState.Failed,
                UpdateState.Quarantined,
            ],
            [UpdateState.Committed] = Array.Empty<UpdateState>(),
            [UpdateState.Failed] = Array.Empty<UpdateState>(),
            [UpdateState.Quarantined] = Array.Empty<UpdateState>(),
        };

    private static readonly HashSet<UpdateState> Terminals = new()
    {
        UpdateState.Committed,
        UpdateState.Failed,
        UpdateState.Quarantined,
    };

    /// <summary>True for Committed, Failed, and Quarantined — the states a pipeline never leaves.</summary>
    public static bool IsTerminal(UpdateState state) => Terminals.Contains(state);

    /// <summary>Whether the pipeline may move from <paramref name="from"/> to <paramref name="to"/>.</summary>
    public static bool CanTransition(UpdateState from, UpdateState to) =>
        Edges.TryGetValue(from, out var targets) && Array.IndexOf(targets, to) >= 0;

    /// <summary>Legal next states from <paramref name="from"/>; empty for terminal states.</summary>
    public static IReadOnlyCollection<UpdateState> NextStates(UpdateState from) =>
        Edges.TryGetValue(from, out var targets) ? targets : Array.Empty<UpdateState>();

    /// <summary>Validates a transition, throwing when the state machine forbids it.</summary>
    public static void EnsureTransition(UpdateState from, UpdateState to)
    {
        // A self-transition is rejected too, since no state lists itself as a target.
        if (!CanTransition(from, to))
        {
            throw new InvalidUpdateTransitionException(from, to);
        }
    }
}
