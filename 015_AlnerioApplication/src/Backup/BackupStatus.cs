using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Backup;

/// <summary>
/// The persisted record of the last backup outcome (pragma section 8) — success + attempt, and a
/// failure's stable code + message so Settings can show it in the operator's language.
/// </summary>
public sealed record BackupStatus(
    DateTime? LastSuccessAt,
    string? LastSuccessFile,
    DateTime? LastAttemptAt,
    string? LastErrorCode,
    string? LastErrorMessage,
    DateTime? LastExportAt)
{
    /// <summary>
    /// A shared all-null instance is returned whenever no status is available.
    /// </summary>
    public static BackupStatus Empty { get; } = new(null, null, null, null, null, null);
}

/// <summary>
/// Reads/writes the backup status file (pragma section 8). Filesystem only — no schema — so it survives a
/// database restore. A read/write failure never throws to the caller: it is logged and reported in its
/// place (read → <see cref="BackupStatus.Empty"/>), so a status file problem cannot affect a backup or book.
/// </summary>
public sealed class BackupStatusStore
{
    private const string StatusFileName = "backup-status.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string? _path;                   // null when DbPath is absent (in-memory DB)
    private readonly ILogger<BackupStatusStore> _logger;

    public BackupStatusStore(IConfiguration config, ILogger<BackupStatusStore> logger)
    {
        _logger = logger;
        // DbPath is made absolute so that a relative path does not depend on the working directory
        // when the backup directory is derived from it.
        var dbPath = string.IsNullOrWhiteSpace(config["DbPath"]) ? null : Path.GetFullPath(config["DbPath"]!);
        if (dbPath is null) { _path = null; return; }                 // absent → read Empty, write no-ops
        var backupDir = config["Backup:Directory"]
            ?? Path.Combine(Path.GetDirectoryName(dbPath) ?? ".", "backups");
        _path = Path.Combine(backupDir, StatusFileName);
    }

    /// <summary>The last outcome; <see cref="BackupStatus.Empty"/> when the file is absent or corrupt.</summary>
    public BackupStatus Read()
    {
        // A missing file is the normal state before the first backup, so it is not logged.
        if (_path is null || !File.Exists(_path)) return BackupStatus.Empty;
        try
        {
            var json = File.ReadAllText(_path);
            // The JSON literal "null" deserialises to null and is mapped to Empty.
            return JsonSerializer.Deserialize<BackupStatus>(json, JsonOptions) ?? BackupStatus.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read backup status; treating as empty");
            return BackupStatus.Empty;
        }
    }

    /// <summary>Record a successful backup to <paramref name="fileName"/> at <paramref name="at"/>.</summary>
    public void RecordSuccess(string fileName, DateTime at)
    {
        // Read-modify-write keeps LastExportAt and the other fields that this update does not
        // touch. Concurrent writers can overwrite each other.
        var current = Read();
        Write(current with
        {
            LastSuccessAt = at,
            LastSuccessFile = fileName,
            LastAttemptAt = at,
            LastErrorCode = null,
            LastErrorMessage = null,
        });
    }

    /// <summary>Record a failed backup attempt with its stable code and operator-facing message.</summary>
    public void RecordFailure(string errorCode, string errorMessage, DateTime at)
    {
        // The last success fields are kept, so Settings can show both the old success and the new
        // failure.
        var current = Read();
        Write(current with
        {
            LastAttemptAt = at,
            LastErrorCode = errorCode,
            LastErrorMessage = errorMessage,
        });
    }

    /// <summary>Record a manual export (CSV/CRD) generation at <paramref name="at"/>.</summary>
    public void RecordExport(DateTime at)
    {
        var current = Read();
        Write(current with { LastExportAt = at });
    }

    private void Write(BackupStatus status)
    {
        if (_path is null) return;                                    // no-op when DbPath is absent
        try
        {
            // The folder is created on demand because the status may be written before any backup
            // has made it.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(status, JsonOptions));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not write backup status");
        }
    }
}
