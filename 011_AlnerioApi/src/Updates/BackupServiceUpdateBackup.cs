using Alnerio.Application.Backup;
using Alnerio.Update.Client;

namespace Alnerio.Api.Updates;

/// <summary>
/// Takes the data snapshot before an update is installed, through
/// <c>IBackupService.BackupNowAsync</c>. A throw or a null return counts as failure. The
/// service is resolved in a new scope on each call, because <c>IBackupService</c> is scoped.
/// </summary>
public sealed class BackupServiceUpdateBackup : IUpdateBackup
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<BackupServiceUpdateBackup> _logger;

    public BackupServiceUpdateBackup(IServiceScopeFactory scopeFactory, ILogger<BackupServiceUpdateBackup> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns false for a throw or a null result, so the update flow proceeds only after a file
    /// was written. Cancellation is also caught here and reported as false.
    /// </summary>
    public async Task<bool> TryBackupAsync(CancellationToken ct)
    {
        try
        {
            // The scope is disposed after the await, so the scoped service stays alive for the
            // whole backup.
            using var scope = _scopeFactory.CreateScope();
            var backups = scope.ServiceProvider.GetRequiredService<IBackupService>();
            BackupInfo? info = await backups.BackupNowAsync(ct);

            if (info is null)
            {
                _logger.LogError("Pre-update backup returned no file; treating as failure");
                return false;
            }

            _logger.LogInformation("Pre-update backup written: {File}", info.FileName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pre-update backup failed");
            return false;
        }
    }
}
