/*
 * Persists one provisional start as ticks in an HMAC-tagged file under state/trial.state. A
 * missing, unreadable or tampered file reads as null, and InitializeIfAbsent then writes a fresh
 * start.
 */
namespace Alnerio.Licensing;

public sealed class ProvisionalStateStore(string dataRoot, string keyMaterial)
{
    private sealed record TrialState(long ProvisionalStartUtcTicks);

    private readonly ProtectedStateFile _file = new(Path.Combine(dataRoot, "state", "trial.state"), keyMaterial, "trial.state");

    public void InitializeIfAbsent(DateTime startUtc)
    {
        if (_file.TryRead<TrialState>() is not null)
        {
            return;
        }
        _file.Write(new TrialState(startUtc.Ticks));
    }

    /// <summary>
    /// Replace the stored provisional start unconditionally.
    /// </summary>
    public void Overwrite(DateTime startUtc) => _file.Write(new TrialState(startUtc.Ticks));

    public DateTime? Read()
    {
        var state = _file.TryRead<TrialState>();
        // Only ticks are stored, so the result is always tagged UTC, whatever kind the written
        // DateTime had.
        return state is null ? null : new DateTime(state.ProvisionalStartUtcTicks, DateTimeKind.Utc);
    }
}
