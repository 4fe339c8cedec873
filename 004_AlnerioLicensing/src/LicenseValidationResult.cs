namespace Alnerio.Licensing;

/// <summary>
/// The non-secret things a caller may learn about the evaluated licence: the state, the expiry,
/// the cap.
/// </summary>
/// <param name="TerminalCap">The payload's terminal cap, or null when no payload was read.</param>
public sealed record LicenseValidationResult(
    LicenseState State,
    LicensePayload? Payload,
    DateTime? ExpiresAt,
    int? TerminalCap,
    string? ReasonDetail)
{
    /// <summary>Typed failure reason, set only on failure results (see <see cref="LicenseRejection"/>).</summary>
    public LicenseRejection? Rejection { get; init; }

    /// <summary>
    /// Fingerprint-bound entitlement ids only where the licence is still operational (valid or in
    /// grace). Expired licences must not imply paid capability from the historical payload.
    /// </summary>
    public IReadOnlyList<string> ActiveEntitlements =>
        State is LicenseState.Valid or LicenseState.Grace && Payload is not null
            ? Payload.Entitlements
            : Array.Empty<string>();

    /// <summary>
    /// This follows the same operational rule as ActiveEntitlements: any state other than Valid or
    /// Grace, or a missing payload, gives "none".
    /// </summary>
    public string ActiveSupportTier =>
        State is LicenseState.Valid or LicenseState.Grace && Payload is not null
            ? Payload.SupportTier
            : "none";

    /// <summary>
    /// The terminal cap the payload declared, only where the licence is still operational.
    /// <c>null</c> means no cap applies from the licence; a non-positive value is treated as absent.
    /// </summary>
    public int? EffectiveTerminalCap => EffectiveCap(Payload?.TerminalCap);

    /// <summary>The operational licensed user cap — see <see cref="EffectiveTerminalCap"/>.</summary>
    public int? EffectiveUserCap => EffectiveCap(Payload?.UserCap);

    /// <summary>The operational licensed printer cap — see <see cref="EffectiveTerminalCap"/>.</summary>
    public int? EffectivePrinterCap => EffectiveCap(Payload?.PrinterCap);

    /// <summary>
    /// Caps apply only while the licence is Valid or in Grace. In every other state null is
    /// returned, meaning no licence cap.
    /// </summary>
    private int? EffectiveCap(int? licensedCap)
    {
        if (State is not (LicenseState.Valid or LicenseState.Grace) || Payload is null)
        {
            return null;
        }

        // Zero or a negative cap becomes null. For example, a TerminalCap of 0 means no cap, not
        // zero terminals.
        return licensedCap is > 0 ? licensedCap : null;
    }
}
