namespace Alnerio.Application.Identity.Services;

/// <summary>
/// The pairing-PIN brute-force limits shared by the PIN service and the messages that name them.
/// </summary>
public static class TerminalPairingPinLimits
{
    /// <summary>How long bad verifications are remembered.</summary>
    public static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(10);

    /// <summary>How long verification is paused once the limit is hit.</summary>
    public static readonly TimeSpan PauseFor = TimeSpan.FromMinutes(15);
}
