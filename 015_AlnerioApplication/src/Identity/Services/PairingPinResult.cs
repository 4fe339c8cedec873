namespace Alnerio.Application.Identity.Services;

/// <summary>A terminal-pairing PIN and when it stops being accepted (UTC).</summary>
public sealed record TerminalPairingPin(string Pin, DateTime ExpiresAt)
{
    /// <summary>Whole seconds left before the PIN expires; never negative.</summary>
    public int ValidSeconds => (int)Math.Max(0, Math.Ceiling((ExpiresAt - DateTime.UtcNow).TotalSeconds));
}

/// <summary>
/// The answer to one pairing-PIN attempt. <see cref="Pin"/> is the PIN the attempt consumed
/// (so a failed pairing can put it back); <see cref="RetryAfterSeconds"/> and
/// <see cref="PausedFor"/> describe a pause.
/// </summary>
public sealed record PairingPinResult(
    PairingPinOutcome Outcome,
    TerminalPairingPin? Pin,
    bool PauseStarted,
    int RetryAfterSeconds,
    PairingPauseScope PausedFor);
