namespace Alnerio.Licensing;

/// <summary>
/// Protected, tamper-evident store of the latest UTC instant observed.
/// First observation establishes the baseline; subsequent observations
/// only ratchet the floor forward.
/// </summary>
public sealed class ClockHighWaterMarkStore
{
    private readonly ProtectedStateFile _file;

    public ClockHighWaterMarkStore(string dataRoot, string keyMaterial)
    {
        _file = new ProtectedStateFile(Path.Combine(dataRoot, "state", "clock.hwm"),
                                       keyMaterial, "clock.hwm");
    }

    /// <summary>
    /// Records <paramref name="nowUtc"/> as a candidate new high-water mark and returns the
    /// stored value (which may equal or exceed <paramref name="nowUtc"/>).
    /// </summary>
    public DateTime Observe(DateTime nowUtc)
    {
        HwmState? current = _file.TryRead<HwmState>();
        // A null read starts a fresh baseline at nowUtc, so the first call never reports the clock
        // as set back.
        if (current is null)
        {
            _file.Write(new HwmState(nowUtc.Ticks));
            return nowUtc;
        }

        // DateTime comparison ignores Kind and uses ticks only, so callers must pass UTC for the
        // comparison below to mean anything.
        DateTime stored = new(current.HwmUtcTicks, DateTimeKind.Utc);
        // Equal or earlier times leave the file untouched and return the stored floor, which lets
        // callers spot a clock set back.
        if (nowUtc > stored)
        {
            _file.Write(new HwmState(nowUtc.Ticks));
            return nowUtc;
        }
        return stored;
    }

    /// <summary>
    /// Forcibly rewrites the stored floor.
    /// </summary>
    public void ResetTo(DateTime anchorUtc) =>
        _file.Write(new HwmState(anchorUtc.Ticks));

    private sealed record HwmState(long HwmUtcTicks);
}
