/*
 * Manages a marker file named .restore-pending that holds a backup path as text. The file sits in
 * the parent of the directory containing the configured DbPath. When no marker path can be
 * derived, IsPresent is false, Read returns null, and Write and Clear do nothing. File errors are
 * logged as warnings rather than thrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;

namespace Alnerio.Application.Common.Services;

[ExcludeFromCodeCoverage]
public sealed class RestoreMarker
{
    private const string MarkerFileName = ".restore-pending";
    private readonly string? _path;
    private readonly ILogger<RestoreMarker> _logger;

    public RestoreMarker(IConfiguration config, ILogger<RestoreMarker> logger)
    {
        _logger = logger;
        var dbPath = config["DbPath"];
        if (string.IsNullOrWhiteSpace(dbPath))
        {
            _path = null;
            return;
        }
        // For example, DbPath /srv/data/app.db gives the data directory /srv/data and the marker
        // /srv/.restore-pending. A database file directly under the root has no parent directory,
        // which disables the marker.
        var dataDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(dbPath)) ?? ".";
        var parentDir = System.IO.Directory.GetParent(dataDir)?.FullName;
        _path = parentDir is null ? null : System.IO.Path.Combine(parentDir, MarkerFileName);
    }

    public bool IsPresent => _path is not null && System.IO.File.Exists(_path);

    public string? Read()
    {
        if (_path is null || !System.IO.File.Exists(_path)) return null;
        // Trim removes surrounding whitespace, such as a trailing newline, from the stored path.
        try { return System.IO.File.ReadAllText(_path).Trim(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not read restore marker"); return null; }
    }

    public void Write(string backupPath)
    {
        if (_path is null) return;
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            System.IO.File.WriteAllText(_path, backupPath);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not write restore marker"); }
    }

    public void Clear()
    {
        if (_path is null || !System.IO.File.Exists(_path)) return;
        try { System.IO.File.Delete(_path); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not clear restore marker"); }
    }
}
