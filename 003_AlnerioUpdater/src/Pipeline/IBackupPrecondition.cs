namespace Alnerio.Updater.Pipeline;

/// <summary>
/// The apply pipeline's backup evidence seam: an update is applied only
/// when a recent backup exists.
/// </summary>
public interface IBackupPrecondition
{
    /// <summary>True iff a recent backup is present.</summary>
    bool HasRecentBackup();
}
