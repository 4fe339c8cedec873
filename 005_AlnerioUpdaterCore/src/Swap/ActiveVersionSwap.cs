namespace Alnerio.Updater.Core.Swap;

/// <summary>
/// High-level "switch the active version" helper that pairs the pointer file
/// write with a prior-version capture for later rollback. The pre-state is
/// read from the pointer file BEFORE the write so a rollback path can
/// re-write the old value.
/// </summary>
public sealed class ActiveVersionSwap
{
    private readonly ActiveVersionPointer _pointer;

    public ActiveVersionSwap(ActiveVersionPointer pointer)
    {
        ArgumentNullException.ThrowIfNull(pointer);
        _pointer = pointer;
    }

    /// <summary>
    /// Reads the current pointer state, writes <paramref name="newVersion"/>
    /// atomically, and returns a rollback descriptor that captures the prior
    /// state for the caller's failure path.
    /// </summary>
    public ActiveVersionRollback SwitchTo(string newVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(newVersion);

        var priorVersion = _pointer.Read();
        _pointer.Write(newVersion);

        return new ActiveVersionRollback(_pointer, priorVersion);
    }
}
