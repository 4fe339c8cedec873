namespace Alnerio.RuleEngine.Engine;

/// <summary>
/// Per-event-chain safety bounds for rule execution. A ticket created by a rule must not
/// re-fire ON_CREATED, and a status set by a rule must not re-fire ON_STATUS_CHANGED — and in
/// general an action can create the shape of event another rule listens for, so the guard is
/// on the triggerings themselves (an event type on an entity is entered at most once per chain
/// and chains are depth-bounded), not on particular action types.
/// </summary>
public class RuleExecutionContext
{
    /// <summary>
    /// This counts nested entries still open, not total events in the chain. A sixth nested entry
    /// is refused even when its key is new.
    /// </summary>
    public const int MaxDepth = 5;

    private readonly HashSet<string> _eventChain = new(StringComparer.OrdinalIgnoreCase);
    private int _currentDepth = 0;

    public int CurrentDepth => _currentDepth;

    /// <summary>
    /// Returns false when the chain is already at MaxDepth or the (eventType, entity) pair is
    /// already being handled in this chain; otherwise enters it.
    /// </summary>
    public bool TryEnterEvent(string eventType, Guid entityId)
    {
        // The depth check comes before the key is added. A refused entry therefore leaves both the
        // set and the depth unchanged, and needs no matching ExitEvent.
        if (_currentDepth >= MaxDepth)
            return false;

        // Keys compare case-insensitively, so "ON_CREATED" and "on_created" for the same entity
        // count as one entry.
        var key = $"{eventType}:{entityId}";
        if (!_eventChain.Add(key))
            return false;

        _currentDepth++;
        return true;
    }

    public void ExitEvent(string eventType, Guid entityId)
    {
        var key = $"{eventType}:{entityId}";
        _eventChain.Remove(key);
        // The depth is clamped at zero, so an unmatched ExitEvent cannot drive it negative.
        _currentDepth = Math.Max(0, _currentDepth - 1);
    }
}
