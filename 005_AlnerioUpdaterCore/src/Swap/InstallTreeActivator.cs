namespace Alnerio.Updater.Core.Swap;

/// <summary>
/// Forward-only install activator: stages <c>versions/X.Y.Z</c> rollback
/// labels as full copies of the install directory, activates by exact
/// destination-tree mirror, and rolls back onto those copies.
///   * <see cref="EnsureRollbackSource"/> writes the snapshot into a
///     temporary sibling and renames it into place, so a label never names
///     a torn tree.
///   * <see cref="Activate"/> writes the pointer, then mirrors the version
///     directory onto the install directory.
///   * <see cref="RollbackTo"/> pivots the pointer onto the held label
///     exactly as activation does, then restores from that label's copy.
/// </summary>
public sealed class InstallTreeActivator
{
    private const string SnapshotTempSuffix = ".snapshot.tmp";

    private readonly string _versionsRoot;
    private readonly string _installDir;
    private readonly ActiveVersionPointer _pointer;
    private readonly ExactTreeSync _sync;

    /// <param name="protectedRelativePaths">
    /// Forward-slash paths under the install directory that activation and
    /// rollback must neither overwrite NOR delete. Entries are matched
    /// exactly and, as directory prefixes, every path below them is
    /// protected too; wildcard entries are matched segment by segment.
    /// Matching ignores case. Empty/whitespace entries are ignored.
    /// </param>
    public InstallTreeActivator(
        string versionsRoot,
        string installDir,
        ActiveVersionPointer pointer,
        IEnumerable<string>? protectedRelativePaths = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(versionsRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(installDir);
        ArgumentNullException.ThrowIfNull(pointer);

        _versionsRoot = Path.GetFullPath(versionsRoot);
        _installDir = Path.GetFullPath(installDir);
        _pointer = pointer;
        _sync = new ExactTreeSync(protectedRelativePaths);
    }

    /// <summary>Path of the rollback label <paramref name="version"/>.</summary>
    public string VersionDir(string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);
        return Path.Combine(_versionsRoot, version);
    }

    /// <summary>
    /// Ensures the rollback label <paramref name="label"/> names a snapshot
    /// of the install directory, leaving out protected paths.
    /// The snapshot is written under a temporary sibling and renamed into
    /// place; an existing label is left untouched. A stale temporary
    /// sibling left by a prior crash is reclaimed first.
    /// </summary>
    public void EnsureRollbackSource(string label)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);

        var destination = VersionDir(label);
        // An existing label is never refreshed; a second call keeps the first snapshot.
        if (Directory.Exists(destination))
        {
            return;
        }

        Directory.CreateDirectory(_versionsRoot);

        // The snapshot is built in a sibling and moved into place afterwards, so an existing label
        // always names a complete tree.
        var staging = destination + SnapshotTempSuffix;
        if (Directory.Exists(staging))
        {
            // A leftover staging tree from an interrupted run is removed so it cannot merge with
            // the new snapshot.
            Directory.Delete(staging, recursive: true);
        }

        // Protected install paths are left out of the snapshot, matching how the sync skips them.
        _sync.Sync(_installDir, staging);
        Directory.Move(staging, destination);
    }

    /// <summary>
    /// Points at <paramref name="version"/>, then mirrors the install
    /// directory to exactly match that version directory's contents.
    /// </summary>
    public void Activate(string version)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(version);

        // The pointer is written before the mirror, so an interrupted mirror leaves the pointer
        // naming the target version.
        _pointer.Write(version);
        _sync.Sync(VersionDir(version), _installDir);
    }

    /// <summary>
    /// Restores label <paramref name="label"/> onto the install directory:
    /// pivot the pointer onto the held label, then restore the tree from
    /// that label's copy when it exists.
    /// </summary>
    public void RollbackTo(string label)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);

        // The pointer moves even when the label directory is missing; the install tree is then
        // left unchanged.
        _pointer.Write(label);
        var source = VersionDir(label);
        if (Directory.Exists(source))
        {
            _sync.Sync(source, _installDir);
        }
    }
}
