/*
 * Registers anonymous health and desktop-status routes, plus one authorized admin-dashboard route
 * that reports on the local database file, its backups, free disk space and a log folder path. The
 * status route returns fixed values: offline standalone mode, no cloud connection, no last sync
 * and nothing pending upload. The dashboard handler resolves paths from configuration, then relies
 * on two helpers that turn a missing file, a missing folder or an I/O error into nulls and a zero
 * count instead of an error.
 */
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace Alnerio.Api.Endpoints;

public static class DesktopStatusEndpoints
{
    public static WebApplication MapDesktopStatusEndpoints(this WebApplication app)
    {
        app.MapGet("/health", () => Results.Ok(HealthResponsePayload.Healthy()))
            .AllowAnonymous();

        app.MapGet("/api/health", () => Results.Ok(HealthResponsePayload.Healthy()))
            .AllowAnonymous();

        app.MapGet("/api/desktop/status", () =>
            Results.Ok(new
            {
                isCloudConnected = false,
                lastSyncAt = (DateTime?)null,
                pendingUploadCount = 0,
                mode = "offline-standalone"
            })).AllowAnonymous();

        app.MapGet(
                "/api/desktop/admin-dashboard",
                (IConfiguration config) => BuildAdminDashboard(config))
            .RequireAuthorization();

        return app;
    }

    private static IResult BuildAdminDashboard(IConfiguration config)
    {
        // A relative DbPath is resolved against the process working directory, so the default
        // "./data/pos.db" becomes <cwd>/data/pos.db.
        var dbPath = Path.GetFullPath(config["DbPath"] ?? "./data/pos.db");
        var dataDir = Path.GetDirectoryName(dbPath);
        // When Backup:Directory is not set, backups are looked for in a "backups" folder beside
        // the database file.
        var backupDir = config["Backup:Directory"] ?? Path.Combine(dataDir ?? ".", "backups");

        var dbFileSizeBytes = TryGetFileSize(dbPath);
        var (latestBackupAt, latestBackupSizeBytes, backupCount) = GetBackupSummary(backupDir);

        // Stays null when the path has no root or the drive cannot be queried, because any
        // exception below is swallowed.
        long? diskFreeBytes = null;
        try
        {
            var root = Path.GetPathRoot(dataDir ?? dbPath);
            if (!string.IsNullOrEmpty(root))
            {
                var drive = new DriveInfo(root);
                diskFreeBytes = drive.AvailableFreeSpace;
            }
        }
        catch
        {
            // ignore
        }

        // The logs folder is a sibling of the data directory, so <cwd>/data/pos.db gives
        // <cwd>/logs.
        var logsDir = Path.Combine(Directory.GetParent(dataDir ?? dbPath)?.FullName ?? dataDir ?? ".", "logs");

        var payload = new
        {
            dbPath,
            dbFileSizeBytes,
            backupDirectory = backupDir,
            latestBackupAt,
            latestBackupSizeBytes,
            backupCount,
            diskFreeBytes,
            logDirectory = logsDir,
        };

        // Only this route wraps its payload in the ApiResponse envelope; the health and status
        // routes return bare objects.
        return Results.Ok(Alnerio.Application.Common.Models.ApiResponse<object>.Ok(payload));
    }

    private static long? TryGetFileSize(string path)
    {
        // A missing database file is reported as null rather than as a size of zero.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            return null;
        }
    }

    private static (DateTime? LatestBackupAt, long? LatestBackupSizeBytes, int BackupCount) GetBackupSummary(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return (null, null, 0);
        }

        try
        {
            var info = new DirectoryInfo(directory);
            // Only files matching pos-*.db count as backups, ordered newest first by UTC write
            // time.
            var files = info
                .EnumerateFiles("pos-*.db")
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToArray();

            var latest = files.FirstOrDefault();
            // An empty folder yields (null, null, 0); otherwise the newest file's local write time
            // and size are returned with the total match count.
            return (latest?.LastWriteTime, latest?.Length, files.Length);
        }
        catch
        {
            return (null, null, 0);
        }
    }
}
