/*
 * Provides on-demand backups in shared mode by wrapping a PostgresBackupService built from the
 * given tool and clock. BackupNowAsync checks runtime state and builds connection details from the
 * options. It then creates a set, prunes the root to the keep count and reduces the manifest to a
 * BackupInfo. ListBackups reads manifests back from the same root. Neither method throws for a
 * skipped or failed backup or for a bad manifest; they return null or leave the entry out.
 */
using Alnerio.Application.Backup;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Alnerio.Infrastructure.SharedPostgres.Backup;

/// <summary>
/// Backup Now for shared mode: dump the Alnerio database and write a verified
/// backup set (manifest + SHA-256) into the backup root.
/// </summary>
public sealed class SharedPgBackupService : IBackupService
{
    private readonly SharedPostgresOptions _options;
    private readonly SharedRuntimeState _state;
    private readonly PostgresBackupService _service;
    private readonly string _backupRoot;
    private readonly int _keep;
    private readonly string _appVersion;
    private readonly ILogger<SharedPgBackupService> _logger;

    public SharedPgBackupService(SharedPostgresOptions options, SharedRuntimeState state,
        IPgBackupTool tool, string backupRoot, int keep, string appVersion,
        Func<DateTime> clock, ILogger<SharedPgBackupService> logger)
    {
        _options = options;
        _state = state;
        _backupRoot = backupRoot;
        _keep = keep;
        _appVersion = appVersion;
        _logger = logger;
        _service = new PostgresBackupService(tool, clock);
    }

    public async Task<BackupInfo?> BackupNowAsync(CancellationToken ct)
    {
        // Maintenance mode, an unresolved tenant and a failed backup all return null; only the log
        // tells them apart.
        if (_state.IsInMaintenance)
        {
            _logger.LogWarning("Shared backup skipped: the server is in maintenance mode.");
            return null;
        }

        if (_state.TenantId == Guid.Empty)
        {
            _logger.LogWarning("Shared backup skipped: the shared tenant has not been resolved yet.");
            return null;
        }

        // The migrator connection string is preferred when set; otherwise the runtime one is used.
        var connection = ParseConnection(_options.MigratorConnectionString ?? _options.RuntimeConnectionString);
        // These fixed values are written into every manifest as given.
        var context = new BackupContext(
            InstallationId: _state.InstallationId,
            TenantId: _state.TenantId,
            SchemaVersion: 25,
            InitializationState: "Ready",
            ServerVersion: null,
            AppVersion: _appVersion);

        try
        {
            var manifest = await _service.CreateAsync(connection, _backupRoot, context, ct);
            // Retention runs only after a successful create, because any exception jumps to the
            // catch; the new set is counted among those kept.
            _service.ApplyRetention(_backupRoot, _keep);
            // BackupInfo keeps only the completion date; the time of day is dropped.
            return new BackupInfo(manifest.BackupSetId.ToString("N"), ParseDate(manifest.CompletedAtUtc), manifest.DumpSizeBytes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Shared database backup failed.");
            return null;
        }
    }

    public IReadOnlyList<BackupInfo> ListBackups()
    {
        if (!Directory.Exists(_backupRoot)) return Array.Empty<BackupInfo>();
        var infos = new List<BackupInfo>();
        // Directories with no manifest, unparsable JSON or a null result are left out of the list.
        foreach (var dir in Directory.EnumerateDirectories(_backupRoot))
        {
            var manifestPath = Path.Combine(dir, "manifest.json");
            if (!File.Exists(manifestPath)) continue;
            try
            {
                var manifest = System.Text.Json.JsonSerializer.Deserialize<PostgresBackupManifest>(File.ReadAllText(manifestPath));
                if (manifest is null) continue;
                infos.Add(new BackupInfo(manifest.BackupSetId.ToString("N"), ParseDate(manifest.CompletedAtUtc), manifest.DumpSizeBytes));
            }
            catch { /* skip corrupt manifests */ }
        }
        // OrderByDescending is stable, so sets completed on the same date keep directory
        // enumeration order.
        return infos.OrderByDescending(b => b.Date).ToList();
    }

    internal static PgConnectionInfo ParseConnection(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        // A missing host becomes "localhost", while a missing database, user or password becomes
        // an empty string; the port is whatever the builder reports.
        return new PgConnectionInfo(builder.Host ?? "localhost", builder.Port, builder.Database ?? "",
            builder.Username ?? "", builder.Password ?? "");
    }

    /// <summary>
    /// RoundtripKind honours the offset or "Z" suffix that the "O" format writes; an unparsable
    /// string falls back to the Unix epoch date instead of throwing.
    /// </summary>
    private static DateOnly ParseDate(string iso)
        => DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? DateOnly.FromDateTime(dt)
            : DateOnly.FromDateTime(DateTime.UnixEpoch);
}
