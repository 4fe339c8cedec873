namespace Alnerio.Application.Backup;

// A point-in-time copy of the live database. NoOp below satisfies design
// time / host wiring.
public interface IBackupService
{
    // Performs a backup now. Returns the new backup's descriptor, or null on
    // failure.
    Task<BackupInfo?> BackupNowAsync(CancellationToken ct);

    // Existing backup files.
    IReadOnlyList<BackupInfo> ListBackups();
}

/// <summary>
/// Reports no backups and never produces one, which means status queries show a count of zero.
/// </summary>
public sealed class NoOpBackupService : IBackupService
{
    public Task<BackupInfo?> BackupNowAsync(CancellationToken ct) =>
        Task.FromResult<BackupInfo?>(null);

    public IReadOnlyList<BackupInfo> ListBackups() => [];
}
