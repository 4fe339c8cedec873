using Alnerio.Application.Common.Interfaces;
using Alnerio.Licensing;

namespace Alnerio.Api.Licensing;

/// <summary>
/// Application-layer view of the cached tenant license snapshot, so the
/// gating and watermark components can ask "is this feature granted?" without
/// touching the verified license document or the trust logic underneath.
/// </summary>
public sealed class LicenseBackedEntitlements : ILicenseEntitlements
{
    private readonly LicenseStateProvider _license;

    public LicenseBackedEntitlements(LicenseStateProvider license) => _license = license;

    /// <summary>
    /// Feature keys match case-insensitively, so "Reports" and "reports" count as the same
    /// entitlement.
    /// </summary>
    public bool IsGranted(string featureKey) =>
        _license.Current.ActiveEntitlements.Contains(featureKey, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Application-layer view of the effective resource caps for the create-time cap guards.
/// </summary>
public sealed class LicenseBackedResourceCaps : IResourceCaps
{
    private readonly LicenseStateProvider _license;

    public LicenseBackedResourceCaps(LicenseStateProvider license) => _license = license;

    /// <summary>
    /// A null cap is passed through unchanged from the licence snapshot.
    /// </summary>
    public int? UserCap => _license.Current.EffectiveUserCap;

    public int? PrinterCap => _license.Current.EffectivePrinterCap;

    public int? TerminalCap => _license.Current.EffectiveTerminalCap;
}

/// <summary>
/// Application-layer view of the tenant's sales-authorization state.
/// </summary>
public sealed class LicenseBackedSalesAuthorization : ISalesAuthorization
{
    private readonly TrialStateProvider _trial;
    private readonly LicenseStateProvider _license;

    public LicenseBackedSalesAuthorization(TrialStateProvider trial, LicenseStateProvider license)
    {
        _trial = trial;
        _license = license;
    }

    public SalesAuthorizationView Current
    {
        get
        {
            // Freshness is checked on every read so the decision reflects trial expiry without
            // waiting for another refresh path.
            _trial.EnsureFresh();
            // Reading Current once keeps state, reason and timestamps from the same snapshot.
            var snapshot = _trial.Current;
            return new SalesAuthorizationView(
                Map(snapshot.State, _license.Current is { State: LicenseState.Valid or LicenseState.Grace or LicenseState.ReadOnly, Payload: not null }),
                snapshot.ReasonCode,
                snapshot.BlockedSinceUtc,
                snapshot.ExpiresAtUtc);
        }
    }

    /// <summary>
    /// Allowed is Allowed under a licence and InTrial without one; Blocked and
    /// TimeVerificationRequired (and any unlisted value) block sales.
    /// </summary>
    private static Application.Common.Interfaces.SalesAuthorizationDecision Map(SalesAuthorizationState state, bool licensed) => state switch
    {
        SalesAuthorizationState.Allowed => licensed
            ? Application.Common.Interfaces.SalesAuthorizationDecision.Allowed
            : Application.Common.Interfaces.SalesAuthorizationDecision.InTrial,
        _ => Application.Common.Interfaces.SalesAuthorizationDecision.Blocked,
    };
}

/// <summary>
/// Application-layer view of the provisional trial start.
/// </summary>
public sealed class ProvisionalTrialAnchorFile : Application.Identity.Trial.ITrialAnchorFile
{
    private readonly TrialStateProvider _trial;

    public ProvisionalTrialAnchorFile(TrialStateProvider trial) => _trial = trial;

    public DateTime? Read() => _trial.ReadProvisionalStart();

    /// <summary>
    /// Writing re-anchors the provisional trial start held by the trial provider, so later Read
    /// calls return the new value.
    /// </summary>
    public void Write(DateTime startUtc) => _trial.ReanchorProvisionalStart(startUtc);
}

/// <summary>
/// Bridges owner setup completion into the existing Licensing trial evaluator.
/// </summary>
public sealed class ServerTrialLifecycle : ITrialLifecycle
{
    private readonly TrialStateProvider _trial;

    public ServerTrialLifecycle(TrialStateProvider trial) => _trial = trial;

    /// <summary>
    /// Forwards owner setup completion to the trial provider so trial evaluation can take it into
    /// account.
    /// </summary>
    public void OnOwnerSetupCompleted() => _trial.MarkOwnerSetupComplete();
}
