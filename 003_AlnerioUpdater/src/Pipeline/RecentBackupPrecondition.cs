using System;
using System.Collections.Generic;
using System.IO;

namespace Alnerio.Updater.Pipeline;

/// <summary>
/// Backup precondition backed by one or more backups directories: the write-ahead backup
/// is "recent" when ANY one of those directories holds at least one top-level file whose
/// last-write time falls within the configured maximum age of "now".
///
/// <para>The clock is injected so tests (and the runner's composition root) control
/// "now" without touching the wall clock or the filesystem timestamp of a real backup.
/// A directory that does not exist is simply not fresh — never a crash.</para>
/// </summary>
public sealed class RecentBackupPrecondition : IBackupPrecondition
{
    private readonly IReadOnlyList<string> _backupsDirs;
    private readonly TimeSpan _maxAge;
    private readonly Func<DateTimeOffset> _clock;

    public RecentBackupPrecondition(IReadOnlyList<string> backupsDirs, TimeSpan maxAge, Func<DateTimeOffset> clock)
    {
        ArgumentNullException.ThrowIfNull(backupsDirs);
        // A whitespace-only entry would resolve relative to the working directory, so it is
        // rejected at construction rather than silently never found.
        if (backupsDirs.Count == 0 || System.Linq.Enumerable.Any(backupsDirs, string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("at least one non-blank backups dir is required", nameof(backupsDirs));
        }

        _backupsDirs = backupsDirs;
        _maxAge = maxAge;
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Single-directory convenience kept for callers/tests that have exactly one backups
    /// directory — delegates to the list form with a one-element list.
    /// </summary>
    public RecentBackupPrecondition(string backupsDir, TimeSpan maxAge, Func<DateTimeOffset> clock)
        : this(new[] { backupsDir }, maxAge, clock)
    {
    }

    public bool HasRecentBackup()
    {
        // Example: a clock reading 12:00 with a max age of 6 hours gives a cutoff of 06:00; a file
        // written at 06:00 exactly still counts.
        var cutoff = _clock() - _maxAge;

        foreach (var dir in _backupsDirs)
        {
            // A missing directory is no evidence, not an error; when every directory is missing
            // the result is false.
            if (!Directory.Exists(dir))
            {
                continue;
            }

            try
            {
                // Only top-level files count; a fresh file inside a subdirectory never makes a
                // backup recent.
                foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly))
                {
                    // The UTC write time is wrapped with a zero offset so it compares correctly
                    // against any offset the clock returns.
                    var written = new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
                    if (written >= cutoff)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // unreadable dir → no evidence from it; keep checking the others.
            }
        }

        return false;
    }
}
