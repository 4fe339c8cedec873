namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Tenant-wide, single-use, short-lived pairing PIN shown by POS while no terminal is paired yet.
/// </summary>
/// <remarks>
/// This is the pairing rung, not a general second-authentication factor: it is short, single-use,
/// gated by a failed-attempt pause, and only ever presented before the first terminal exists. The
/// application holds no per-attempt record or lockout counter; the pause state lives in memory on
/// the API instance. Because POS runs on the same machine as that API this is effectively
/// machine-local.
/// </remarks>
public interface ITerminalPairingPinService
{
    /// <summary>Returns the tenant's current PIN, issuing one if none is active.</summary>
    TerminalPairingPin GetOrRotate(Guid tenantId);

    /// <summary>
    /// The one pairing PIN operation, read and write together under the tenant's lock.
    /// </summary>
    /// <returns>
    /// The presented PIN validates, needs no other presentation to extend its life, and is
    /// consumed.
    /// </returns>
    PairingPinResult Attempt(Guid tenantId, string pin, string? clientIp = null);

    /// <summary>
    /// Re-asserts a pause the caller took before a bounded write, so the two stay together.
    /// </summary>
    /// <remarks>
    /// Tenant-wide: there is no caller identity to attach a per-client scope to afterwards.
    /// </remarks>
    void Restore(Guid tenantId, TerminalPairingPin pin);

    /// <summary>
    /// Marks a validated pin spent in the same process that read it, serialised with validation.
    /// </summary>
    /// <returns>
    /// True for the single caller that wins while the rung is enabled; false if the pin changed
    /// since it was read or the rung is disabled, so the pin stays valid and the caller decides
    /// pass or refuse from its own source check.
    /// </returns>
    bool TryConsume(Guid tenantId, string pin);

    /// <summary>
    /// Seconds of the tenant the PIN gate has still to serve. Zero when it is open.
    /// </summary>
    int TenantPausedSeconds(Guid tenantId);

    /// <summary>Callers that have spent their attempts on this pin.</summary>
    int PausedClientCount(Guid tenantId);

    /// <summary>
    /// Clears every pause on the tenant, refilling every scope at once and issuing a fresh PIN.
    /// </summary>
    void Resume(Guid tenantId);
}
