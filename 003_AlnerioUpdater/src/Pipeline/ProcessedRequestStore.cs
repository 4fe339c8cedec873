using System;
using System.IO;

namespace Alnerio.Updater.Pipeline;

/// <summary>
/// Durable record of which update ids this runner has ALREADY run, across process restarts
/// — the guard that stops an applied update from being re-selected and re-executed as if it
/// were a new one. A plain append-only line file under the caller's state directory.
/// </summary>
public sealed class ProcessedRequestStore
{
    private const string FileName = "processed-updates.log";

    private readonly string _stateDir;
    private readonly string _path;

    public ProcessedRequestStore(string stateDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDir);
        _stateDir = stateDir;
        _path = Path.Combine(stateDir, FileName);
    }

    public bool IsProcessed(string updateId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(updateId);
        // No file yet means nothing has been processed, not an error.
        if (!File.Exists(_path))
        {
            return false;
        }

        foreach (var line in File.ReadLines(_path))
        {
            // Lines are trimmed, so a stray carriage return or space never hides a match; the
            // comparison is ordinal and case-sensitive.
            if (string.Equals(line.Trim(), updateId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    public void MarkProcessed(string updateId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(updateId);
        // The duplicate check keeps each id on the log once even when marking is repeated.
        if (IsProcessed(updateId))
        {
            return;
        }

        // The state directory is created lazily on the first write, so a constructed store touches
        // nothing on disk.
        Directory.CreateDirectory(_stateDir);
        // A single short append-only write, no temp-then-replace needed unlike
        // `RollbackPlanStore.Write`'s one-record replace.
        File.AppendAllText(_path, updateId + "\n");
    }
}
