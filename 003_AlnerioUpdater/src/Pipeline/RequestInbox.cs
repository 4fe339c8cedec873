using System;
using System.IO;
using System.Globalization;
using System.Linq;
using Alnerio.Updater.Hosting;

namespace Alnerio.Updater.Pipeline;

/// <summary>
/// Reads and archives the local request drop directory. The directory is opened, never
/// created: the operator (or the test fixture) places `update-request.json` in it. A missing
/// directory or file reads as nothing to do (`TryRead` → null), never a crash — a drop that
/// has not arrived yet is the normal case.
///
/// `Consume` archives the drop (timestamped copy under the archive dir, pruned to the most
/// recent <see cref="ArchiveKeep"/>) and then DELETES the live drop file, so it can never
/// be re-read as a fresh request on a later poll or run. It holds no lock of its own.
/// </summary>
public sealed class RequestInbox
{
    public const string RequestFileName = "update-request.json";

    /// <summary>The drop file is a small JSON object; anything bigger is refused, never parsed.</summary>
    public const int MaxDropBytes = 64 * 1024;

    /// <summary>Archived requests kept after pruning; older ones are deleted on each consume.</summary>
    public const int ArchiveKeep = 50;

    private readonly string _requestsDir;
    private readonly string _archiveDir;
    private readonly Func<DateTimeOffset> _clock;

    public RequestInbox(string requestsDir, string archiveDir, Func<DateTimeOffset>? clock = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestsDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(archiveDir);
        _requestsDir = requestsDir;
        _archiveDir = archiveDir;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The live drop path for <paramref name="fileName"/>.</summary>
    public string PathOf(string fileName) => Path.Combine(_requestsDir, fileName);

    /// <summary>
    /// Reads the drop file, or null when there is nothing (validly) to consume: no
    /// directory, no file, a directory or directory link parked under that name (refused —
    /// never read), a file the safe reader refuses, or a transient read error.
    /// Sets <paramref name="unsafeReason"/> only for the "there IS something here, but it is
    /// not one we will read" cases, so the caller can say so out loud instead of treating
    /// "no drop yet" and "a directory in the way" identically.
    /// </summary>
    public string? TryRead(string fileName, out string? unsafeReason)
    {
        unsafeReason = null;
        var path = PathOf(fileName);
        // Checked before File.Exists, which is false for a directory and would otherwise report
        // "no drop yet".
        if (Directory.Exists(path))
        {
            unsafeReason = $"'{path}' is a directory or directory link, not a request file";
            return null;
        }

        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Reads more than MaxDropBytes are refused by the safe reader and surface as an unsafe
            // reason, not as content.
            return SafeFileAccess.ReadAllTextNoFollow(path, MaxDropBytes);
        }
        catch (SafeFileAccess.UnsafeFileException ex)
        {
            unsafeReason = ex.Message;
            return null;
        }
        catch (FileNotFoundException)
        {
            // raced with a delete between Exists() and read — nothing to do this pass.
            return null;
        }
        catch (IOException)
        {
            // Any other transient read error is treated as nothing to do this pass, with no unsafe
            // reason set.
            return null;
        }
    }

    /// <summary>
    /// Archives <paramref name="content"/> (the drop file's bytes, captured by the caller
    /// BEFORE deletion) under a name encoding when and how it was consumed, prunes the
    /// archive, then deletes the live drop regardless — a failed archive write must never
    /// strand a stale request file that re-triggers on every subsequent poll.
    /// </summary>
    public void Consume(string fileName, string content, string outcome)
    {
        try
        {
            Directory.CreateDirectory(_archiveDir);
            // `yyyyMMdd-HHmmss-fff` is UTC and millisecond-resolution, so consecutive
            // consumes practically never collide on this name.
            var stamp = _clock().UtcDateTime.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            // Only ASCII letters and digits survive, so the outcome can never add path separators
            // or dots to the archive name; an empty outcome leaves a double dash.
            var safeOutcome = new string(outcome.Where(char.IsAsciiLetterOrDigit).ToArray());
            var archivePath = Path.Combine(_archiveDir, $"{stamp}-{safeOutcome}-{fileName}");
            // A null content is archived as an empty file rather than failing the archive step.
            File.WriteAllText(archivePath, content ?? string.Empty);
            Prune();
        }
        catch (IOException)
        { }
        catch (UnauthorizedAccessException)
        { }

        // Runs after the try/catch, so the drop is deleted even when archiving or pruning failed.
        DeleteDrop(PathOf(fileName));
    }

    private static void DeleteDrop(string path)
    {
        try
        {
            // A directory link parked at this name is removed as a link only; a real
            // directory is left alone. Failures are swallowed — the cleanup step must
            // never fail the caller.
            var attributes = File.GetAttributes(path);
            if (attributes.HasFlag(FileAttributes.Directory))
            {
                // Deleting a reparse-point directory removes only the link and none of the
                // target's contents.
                if (attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    Directory.Delete(path);
                }
                // A real directory at this name is never deleted, so it keeps being reported as
                // unsafe on later reads.
                return;
            }

            File.Delete(path);
        }
        catch (IOException)
        { }
        catch (UnauthorizedAccessException)
        { }
    }

    private void Prune()
    {
        // Ordinal order of the UTC timestamp prefix is chronological, so the first entries are the
        // oldest.
        var all = Directory.GetFiles(_archiveDir).OrderBy(f => f, StringComparer.Ordinal).ToList();
        // Example: 53 archived files with a keep of 50 deletes the three oldest; a count at or
        // under 50 deletes nothing.
        var excess = all.Count - ArchiveKeep;
        for (var i = 0; i < excess; i++)
        {
            try
            {
                File.Delete(all[i]);
            }
            catch (IOException)
            { }
            catch (UnauthorizedAccessException)
            { }
        }
    }
}
