using System.Globalization;

namespace Alnerio.Application.Backup;

/// <summary>Helpers for the online-backup files the host produces (pragma section 3.6).</summary>
public static class BackupFiles
{
    /// <summary>
    /// Every name this class builds or accepts is Prefix + eight digits + Extension, for example
    /// pos-20240315.db.
    /// </summary>
    private const string Prefix = "pos-";
    private const string Extension = ".db";
    private const string DateFormat = "yyyyMMdd";
    private const string Glob = "pos-*.db";

    /// <summary><c>pos-YYYYMMDD.db</c> for a given date.</summary>
    public static string GetBackupFileName(DateOnly date) =>
        Prefix + date.ToString(DateFormat, CultureInfo.InvariantCulture) + Extension;

    /// <summary>Parse the date out of a file name, or report it unrecognized.</summary>
    private static bool TryParseDate(string fileName, out DateOnly date)
    {
        date = default;
        if (!fileName.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        if (!fileName.EndsWith(Extension, StringComparison.Ordinal)) return false;
        // This is safe because the prefix and extension checks have passed, so the length is at
        // least 7. A name like "pos-.db" gives an empty middle and fails the length test.
        var middle = fileName.Substring(Prefix.Length, fileName.Length - Prefix.Length - Extension.Length);
        // The explicit length test rejects an empty or longer middle before the exact parse runs.
        return middle.Length == 8 &&
               DateOnly.TryParseExact(middle, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// All <c>pos-*.db</c> files in <paramref name="backupDir"/> whose names parse as <c>pos-YYYYMMDD.db</c>,
    /// sorted by date descending then file name descending. Missing directory yields an empty list.
    /// </summary>
    public static IReadOnlyList<BackupInfo> ListPosBackups(string backupDir)
    {
        if (!Directory.Exists(backupDir)) return Array.Empty<BackupInfo>();
        var list = new List<BackupInfo>();
        // The glob can match names such as pos-latest.db, so each match is parsed again below and
        // skipped if it carries no date.
        foreach (var path in Directory.EnumerateFiles(backupDir, Glob))
        {
            var name = Path.GetFileName(path);
            if (!TryParseDate(name, out var date)) continue;
            list.Add(new BackupInfo(name, date, new FileInfo(path).Length));
        }
        // When two files share a date, ordering by name as a tie-break keeps the result
        // deterministic. Index 0 is always the newest entry.
        return list.OrderByDescending(b => b.Date).ThenByDescending(b => b.FileName).ToList();
    }

    /// <summary>Full path of the newest recognized backup, or <c>null</c> when there is none.</summary>
    public static string? ResolveLatest(string backupDir)
    {
        var all = ListPosBackups(backupDir);
        return all.Count == 0 ? null : Path.Combine(backupDir, all[0].FileName);
    }

    /// <summary>
    /// Resolves <paramref name="fileName"/> to its full path inside <paramref name="backupDir"/> — or
    /// null when it contains a path separator (traversal / absolute), is not a recognized
    /// <c>pos-YYYYMMDD.db</c>, or does not resolve inside the directory.
    /// </summary>
    public static string? ResolveInside(string backupDir, string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        // GetFileName strips any directory part, so "../x" or "C:\x" come back different and are
        // rejected here.
        if (fileName != Path.GetFileName(fileName)) return null;          // path separator / absolute path
        if (!TryParseDate(fileName, out _)) return null;                  // not a pos-YYYYMMDD.db name
        var full = Path.GetFullPath(Path.Combine(backupDir, fileName));
        var dir = Path.GetFullPath(backupDir);
        // The prefix test compares full paths and ignores case. The name checks above already stop
        // any path that would leave the folder, so this is a second guard.
        return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// Resolve the file named by a <c>backup-destination.txt</c> marker's contents (a full path) to its
    /// location inside <paramref name="backupDir"/>, or <c>null</c> if it does not point to a file we
    /// manage (wrong name shape, outside the directory, or unparseable). Used only to detect a stale file.
    /// </summary>
    public static string? ResolveMarkerTarget(string backupDir, string markerContent)
    {
        if (string.IsNullOrWhiteSpace(markerContent)) return null;
        var trimmed = markerContent.Trim();
        string name;
        // Path characters that are invalid on some runtimes throw ArgumentException, and this is
        // treated as "not ours".
        try { name = Path.GetFileName(trimmed); } catch (ArgumentException) { return null; }
        var inside = ResolveInside(backupDir, name);                      // shape + containment check
        if (inside is null) return null;
        string full;
        // The whole marker path has to resolve to exactly the managed file. A file with the same
        // name in another folder fails the comparison below.
        try { full = Path.GetFullPath(trimmed); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        return string.Equals(full, inside, StringComparison.OrdinalIgnoreCase) ? inside : null;
    }

    /// <summary>
    /// The pure retention rule (pragma section 7): given the current recognized files (full paths) and the
    /// retention window, return the ones to delete — all but the newest <paramref name="retentionDays"/>.
    /// Dates use the same parse as the listing; unrecognized file names are never returned.
    /// </summary>
    public static IReadOnlyList<string> ComputeFilesToDelete(IEnumerable<string> paths, int retentionDays)
    {
        // A window of zero or less deletes nothing, rather than deleting every file.
        if (retentionDays <= 0) return Array.Empty<string>();
        var parsed = new List<(string Path, DateOnly Date)>();
        foreach (var path in paths)
        {
            if (TryParseDate(Path.GetFileName(path), out var d)) parsed.Add((path, d));
        }
        // With 9 dated files and retentionDays 7, the two oldest are returned. If two files have
        // equal dates, their relative order follows the input order.
        return parsed.OrderByDescending(p => p.Date).Skip(retentionDays).Select(p => p.Path).ToList();
    }
}

/// <summary>A recognized backup file: its bare name, the date it carries and its size.</summary>
public sealed record BackupInfo(string FileName, DateOnly Date, long SizeBytes);
