using System;
using System.Globalization;
using System.IO;

namespace Alnerio.Update.Client;

/// <summary>
/// The updater's crash-window guard: a small single-value file recording the
/// highest sequence the updater has TRIGGERED the executor to commit, plus how
/// many distinct triggers that sequence consumed. Pairs with
/// <see cref="UpdateFlowRunner"/> deferring <see cref="InstallState.HighestAcceptedSequence"/>
/// to the executor's recovery witness.
///
/// The guard cannot live on the executor's committed witness alone: a tick
/// that returns after delivery but before recovery pruned the staged files
/// re-delivers in a loop, and its drop stamps always regenerate — a
/// witness-based guard would close after the first retry.
///
/// Format: "&lt;sequence&gt; &lt;triggerCount&gt;" in one line. triggerCount
/// lets the caller cap re-triggers per sequence; a different sequence resets
/// the count.
/// </summary>
public sealed class FileAcceptedSequenceStore : IAcceptedSequenceStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public FileAcceptedSequenceStore(string path)
    {
        // The path is resolved once here, so a later change of working directory cannot move the
        // file between the read and the write.
        _path = Path.GetFullPath(path ?? throw new ArgumentNullException(nameof(path)));
    }

    public (long ReleaseSequence, int Triggered) ReadTriggered()
    {
        lock (_gate)
        {
            return ReadUnlocked();
        }
    }

    public void RecordTrigger(long sequence)
    {
        lock (_gate)
        {
            var (current, triggers) = ReadUnlocked();
            // A new sequence restarts at 1, and a repeat increments. For example, "42 2" followed
            // by RecordTrigger(42) writes "42 3", while RecordTrigger(43) writes "43 1".
            var nextTriggers = sequence == current ? triggers + 1 : 1;
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The read and this overwrite happen under the same lock, so two triggers in one
            // process cannot both read the same count and lose an increment.
            File.WriteAllText(_path, $"{sequence.ToString(CultureInfo.InvariantCulture)} {nextTriggers.ToString(CultureInfo.InvariantCulture)}");
        }
    }

    private (long Sequence, int Triggers) ReadUnlocked()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return (0, 0);
            }

            var text = File.ReadAllText(_path).Trim();
            if (text.Length == 0)
            {
                return (0, 0);
            }

            // A null separator splits on any whitespace, so extra spaces or a trailing newline
            // still parse.
            var parts = text.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence) || sequence <= 0)
            {
                return (0, 0);
            }

            // A file holding only a sequence, or a count that is unparsable or not positive,
            // counts as one trigger. The sequence was recorded, so at least one trigger happened.
            var triggers = 1;
            if (parts.Length >= 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedTriggers) && parsedTriggers > 0)
            {
                triggers = parsedTriggers;
            }

            return (sequence, triggers);
        }
        catch (IOException)
        {
            // Only IOException is caught; an access-denied error propagates to the caller rather
            // than silently resetting the guard to zero.
            return (0, 0);
        }
    }
}
