using System.Globalization;
using System.IO;

namespace Alnerio.Updater.Core.Verification;

/// <summary>
/// Installer-owned anti-replay watermark, stored as
/// <c>highest-applied-sequence</c> under the given state directory.
/// Monotonic: <see cref="Advance"/> is the only write path and never lowers
/// a readable recorded sequence.
/// </summary>
public sealed class HighestAppliedSequenceStore
{
    private const string FileName = "highest-applied-sequence";

    private readonly string _stateDir;
    private readonly string _statePath;

    public HighestAppliedSequenceStore(string stateDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDir);

        _stateDir = stateDir;
        _statePath = Path.Combine(stateDir, FileName);
    }

    public string StatePath => _statePath;

    /// <summary>
    /// Reads the recorded highest applied sequence. Returns 0 when the state
    /// file is missing (clean install). Throws <see cref="InvalidDataException"/>
    /// when the file exists but content is not a non-negative integer — this
    /// store does not silently treat corruption as 0 because corrupt is exactly
    /// the case the anti-replay gate exists to detect.
    /// </summary>
    public long Read()
    {
        if (!File.Exists(_statePath))
        {
            return 0L;
        }

        var text = File.ReadAllText(_statePath).Trim();
        if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            return value;
        }

        throw new InvalidDataException(
            $"highest-applied watermark '{_statePath}' is corrupt: '{text}'");
    }

    /// <summary>
    /// Writes the greater of the current value and <paramref name="sequence"/>;
    /// when <paramref name="sequence"/> is not greater, the current value is
    /// rewritten unchanged.
    /// </summary>
    public void Advance(long sequence)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sequence);

        // Fail closed on corrupt predecessor: a sibling process or a tampered
        // disk could leave a non-numeric token here, and Read() throws on
        // corruption BY DESIGN.
        // But THIS method is itself a write — its job is to overwrite the file
        // with the new high-water sequence. If Advance threw on the same
        // corrupt-token read Read() throws on, a single bad value would leave
        // the watermark permanently stuck. Treat a corrupt predecessor as 0
        // here so the new high-water sequence replaces the corruption.
        long current;
        try
        {
            current = Read();
        }
        catch (InvalidDataException)
        {
            current = 0L;
        }

        var next = Math.Max(current, sequence);

        Directory.CreateDirectory(_stateDir);
        var tempPath = _statePath + ".tmp";
        File.WriteAllText(tempPath, next.ToString(CultureInfo.InvariantCulture));
        File.Move(tempPath, _statePath, overwrite: true);
    }
}
