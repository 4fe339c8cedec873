using Alnerio.Application.Inventory.Stores;
using Alnerio.Infrastructure.Persistence;
using Alnerio.Infrastructure.SharedPostgres.Backup;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.SharedPostgres;

public sealed record SharedUpgradeResult(
    SharedUpgradeOutcome Outcome,
    string? BackupSetId = null,
    IReadOnlyList<OrphanBranchRows>? Orphans = null);

/// <summary>
/// The operator's upgrade of a shared database that needs migrations: a verified pre-upgrade
/// backup unless the operator skips it, the orphan-branch precheck, then
/// <see cref="SharedPostgresInitializer.UpgradeExistingAsync"/> under the installation lock and
/// the server lease.
/// </summary>
public sealed class SharedUpgradeService
{
    private readonly SharedPostgresInitializer _initializer;
    private readonly SharedPostgresOptions _options;
    private readonly SharedRuntimeState _state;
    private readonly PostgresBackupService _backups;
    private readonly string _backupRoot;
    private readonly Guid _serverId;
    private readonly ILogger<SharedUpgradeService> _logger;

    public SharedUpgradeService(SharedPostgresInitializer initializer, SharedPostgresOptions options,
        SharedRuntimeState state, IPgBackupTool tool, string backupRoot, Guid serverId,
        Func<DateTime> clock, ILogger<SharedUpgradeService> logger)
    {
        _initializer = initializer;
        _options = options;
        _state = state;
        _backups = new PostgresBackupService(tool, clock);
        _backupRoot = backupRoot;
        _serverId = serverId;
        _logger = logger;
    }

    public async Task<SharedUpgradeResult> UpgradeAsync(bool proceedWithoutBackup, CancellationToken ct = default)
    {
        var migrator = _options.MigratorConnectionString ?? _options.RuntimeConnectionString;

        string? backupSetId = null;
        if (!proceedWithoutBackup)
        {
            try
            {
                var manifest = await _backups.CreateAsync(
                    SharedPgBackupService.ParseConnection(migrator),
                    _backupRoot,
                    new BackupContext(_state.InstallationId, _state.TenantId, 25, "Ready", null, null),
                    ct);
                if (!manifest.Verified)
                    return new SharedUpgradeResult(SharedUpgradeOutcome.BackupUnavailable);
                backupSetId = manifest.BackupSetId.ToString("N");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Pre-upgrade backup of the shared database failed");
                return new SharedUpgradeResult(SharedUpgradeOutcome.BackupUnavailable);
            }
        }

        var builderOptions = new DbContextOptionsBuilder<TenantDbContext>();
        builderOptions.UseSharedNpgsql(migrator, o => o.MigrationsHistoryTable("__EFMigrationsHistory_Tenant"));
        await using (var tenant = new TenantDbContext(builderOptions.Options))
        {
            var orphans = await StoreMigrationPrecheck.FindOrphansAsync(tenant, ct);
            if (orphans.Count > 0)
                return new SharedUpgradeResult(SharedUpgradeOutcome.OrphanBranchRows, backupSetId, orphans);
        }

        var result = await _initializer.UpgradeExistingAsync(new SharedInitializationRequest
        {
            MigratorConnectionString = migrator,
            RuntimeConnectionString = _options.RuntimeConnectionString,
            ServerId = _serverId,
        }, ct);

        var outcome = result.Outcome switch
        {
            SharedInitializationOutcome.Ready => SharedUpgradeOutcome.Upgraded,
            SharedInitializationOutcome.AlreadyInitialized => SharedUpgradeOutcome.AlreadyCurrent,
            SharedInitializationOutcome.InitializationInProgress => SharedUpgradeOutcome.UpgradeInProgress,
            SharedInitializationOutcome.NotInitialized => SharedUpgradeOutcome.NotInitialised,
            SharedInitializationOutcome.ServerUpgradeRequired => SharedUpgradeOutcome.SchemaTooNew,
            SharedInitializationOutcome.Failed when result.FailureCode == Domain.SharedDatabase.SharedInitFailureCode.AnotherServerActive
                => SharedUpgradeOutcome.AnotherServerActive,
            _ => SharedUpgradeOutcome.MigrationFailed,
        };
        return new SharedUpgradeResult(outcome, backupSetId);
    }
}
