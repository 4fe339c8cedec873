namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Shared between <c>GetTerminalsQueryHandler</c> (the admin fleet list) and
/// <c>TerminalHeartbeatStatusService</c> (the hardware status screen) — one
/// definition of "online", not two parallel ones that can drift apart.
/// </summary>
public static class TerminalPresence
{
    /// <summary>
    /// Derived from <see cref="Domain.Identity.Entities.Terminal.LastSeenAt"/> —
    /// the heartbeat's cadence plus grace for clock skew and one
    /// slow/recovering heartbeat round trip.
    /// </summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(2);
}
