using System.Text;

namespace Alnerio.Update.Client.History;

/// <summary>
/// File-backed <see cref="IUpdateHistorySink"/>: appends one versioned NDJSON line per
/// lifecycle event to a file, with size-bounded rotation. Thread-safe within a process
/// (a single lock serializes the compare-and-roll + append).
///
/// Rotation policy: when a write would push the current file past
/// <see cref="DefaultMaxBytes"/>, the existing file is rolled to a single backup
/// (<c>&lt;path&gt;.1</c>, overwritten) and a fresh file is started.
///
/// Crash durability: every write flushes with <c>flushToDisk: true</c>
/// (FlushFileBuffers), so an acknowledged <see cref="Append"/> survives a power loss.
///
/// Failure is a typed <see cref="HistoryWriteException"/>, NEVER a silent swallow.
/// </summary>
public sealed class FileUpdateHistorySink : IUpdateHistorySink
{
    /// <summary>Default rotation threshold: 1 MiB of history per backup generation.</summary>
    public const long DefaultMaxBytes = 1L * 1024 * 1024;

    private readonly string _path;
    private readonly long _maxBytes;
    private readonly object _gate = new();

    public FileUpdateHistorySink(string path, long maxBytes = DefaultMaxBytes)
    {
        _path = Path.GetFullPath(path ?? throw new ArgumentNullException(nameof(path)));
        // Zero or negative sizes fall back to the default instead of rolling on every write.
        _maxBytes = maxBytes > 0 ? maxBytes : DefaultMaxBytes;
    }

    public void Append(UpdateHistoryEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);

        lock (_gate)
        {
            try
            {
                var line = Encoding.UTF8.GetBytes(evt.ToJson() + "\n");

                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var info = new FileInfo(_path);
                // A missing file counts as empty, so the first write never triggers a roll.
                var current = info.Exists ? info.Length : 0L;

                // Roll before the append that would cross the cap (a single oversized
                // record still lands, then triggers the next roll). The roll is
                // best-effort: if the file cannot be moved aside, the append still goes
                // to the current file.
                if (current > 0 && current + line.Length > _maxBytes)
                {
                    try
                    {
                        // Only one backup generation is kept; the previous .1 file is overwritten.
                        File.Move(_path, _path + ".1", overwrite: true);
                    }
                    catch (Exception rollEx) when (rollEx is IOException or UnauthorizedAccessException)
                    {
                        // Cannot roll right now; keep appending to the current file.
                    }
                }

                using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                stream.Write(line, 0, line.Length);
                // Durable: flush past the OS cache so a power loss does not strand
                // the just-recorded attempt in the page cache.
                stream.Flush(flushToDisk: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or System.Text.Json.JsonException
                                          or NotSupportedException)
            {
                // Any IO, access or serialization failure reaches the caller as this type, with
                // the original as the inner exception.
                throw new HistoryWriteException(
                    $"cannot append update history at {_path}: {ex.Message}", ex);
            }
        }
    }
}

/// <summary>
/// Typed fail-closed-with-reason for an update-history write — callers map this into a
/// clean failure result rather than letting a raw exception escape or an outcome
/// silently go unrecorded.
/// </summary>
public sealed class HistoryWriteException : Exception
{
    public HistoryWriteException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
