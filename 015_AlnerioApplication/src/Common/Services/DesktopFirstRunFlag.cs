using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Common.Services;

/// <summary>
/// Detects and clears the "first-run" marker (<c>.first-run</c>) in the data
/// directory of a Desktop deployment.
///
/// <para>
/// The marker means "present" only until it is consumed. This helper is the
/// single place that turns the marker into a one-shot.
/// </para>
///
/// <para>
/// It is deliberately dependency-light (config + logger only).
/// </para>
/// </summary>
public sealed class DesktopFirstRunFlag
{
    private const string FlagFileName = ".first-run";

    // Resolved once at construction: the data dir is <DbPath>/.. from the fixed
    // startup config, so there is nothing to re-resolve per startup. Null when
    // no DbPath is configured (hosted/tests; not a Desktop deployment).
    private readonly string? _flagPath;
    private readonly ILogger<DesktopFirstRunFlag> _logger;

    public DesktopFirstRunFlag(IConfiguration config, ILogger<DesktopFirstRunFlag> logger)
    {
        _logger = logger;
        var dbPath = config["DbPath"];
        // Blank or whitespace DbPath leaves the marker unresolved, and both IsPresent and Clear
        // become no-ops.
        if (string.IsNullOrWhiteSpace(dbPath)) { _flagPath = null; return; }
        // GetFullPath anchors a relative DbPath to the current directory, so the marker lands
        // beside the database's parent folder.
        var dbDir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        // Example: DbPath /data/db/app.db gives dbDir /data/db and the marker /data/.first-run; a
        // database at a filesystem root has no parent and no marker.
        var dataDir = dbDir is null ? null : Directory.GetParent(dbDir)?.FullName;
        _flagPath = dataDir is null ? null : Path.Combine(dataDir, FlagFileName);
    }

    /// <summary>True while the (not yet consumed) first-run marker is present.</summary>
    public bool IsPresent => _flagPath is not null && File.Exists(_flagPath);

    /// <summary>
    /// Delete the first-run marker once it has served its purpose. Idempotent:
    /// absent marker or no configured data dir is a no-op. Best-effort: a delete
    /// failure (e.g. a file lock) is logged, never thrown.
    /// </summary>
    public void Clear()
    {
        // The existence check happens before the delete, so a file removed in between is still
        // handled by Delete, which does not throw for a missing file.
        if (_flagPath is null || !File.Exists(_flagPath)) return;
        try
        {
            File.Delete(_flagPath);
            _logger.LogInformation("Cleared first-run flag at {FlagPath}", _flagPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not delete first-run flag at {FlagPath}", _flagPath);
        }
    }
}
