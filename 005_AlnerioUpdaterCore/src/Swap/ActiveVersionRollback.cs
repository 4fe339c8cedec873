namespace Alnerio.Updater.Core.Swap;

/// <summary>
/// One restorable snapshot of prior-active state: the version the pointer
/// named when the snapshot was taken, or none when no pointer existed.
/// </summary>
public sealed class ActiveVersionRollback
{
    private readonly ActiveVersionPointer _pointer;
    private readonly string? _priorVersion;

    /// <summary>
    /// Only this assembly can build a snapshot, so the prior version always comes from the pointer
    /// as it was read.
    /// </summary>
    internal ActiveVersionRollback(ActiveVersionPointer pointer, string? priorVersion)
    {
        _pointer = pointer;
        _priorVersion = priorVersion;
    }

    /// <summary>
    /// The version named before this snapshot was taken, or <c>null</c> when
    /// no pointer file existed at that moment.
    /// </summary>
    public string? PriorVersion => _priorVersion;

    /// <summary>
    /// Restore the snapshot-time pointer state: rewrite the prior version, or
    /// remove the file the snapshot found absent.
    /// </summary>
    public void Rollback()
    {
        // A null prior version means the snapshot found no pointer file, so restoring removes the
        // file instead of writing an empty name.
        if (_priorVersion is null)
        {
            _pointer.Delete();
        }
        else
        {
            _pointer.Write(_priorVersion);
        }
    }
}
