namespace Alnerio.Licensing;

/// <summary>
/// Canonical sales gate. Two sources of expiry, OR'd:
/// - licensed (Valid/Grace/ReadOnly): until the license expires;
/// - unlicensed: from the provisional period started at owner setup (AT-08).
/// Clock rollback protection (AT-10): if now is more than <c>ClockSkewHours</c>
/// BEFORE the high-water mark, the gate is also evaluated at the mark. When the
/// two evaluations disagree on whether sales is allowed, the result is
/// <c>TIME_VERIFICATION_REQUIRED</c>; sales is never unlocked on the strength of
/// backwards time.
/// </summary>
public static partial class SalesAuthorizationEngine
{
    public static SalesAuthorizationSnapshot Evaluate(LicenseValidationResult license, DateTime? provisionalStartUtc, DateTime clockHighWaterMarkUtc, DateTime nowUtc, TrialOptions options)
    {
        var realtime = EvaluateAt(license, provisionalStartUtc, nowUtc, options);
        var skew = TimeSpan.FromHours(options.ClockSkewHours);
        // Example with the default 48 h skew: with the mark at day 5 10:00, the second evaluation
        // runs only when now is before day 3 10:00. Smaller rollbacks are tolerated.
        if (nowUtc < clockHighWaterMarkUtc - skew)
        {
            // The same inputs are evaluated with the mark as "now", to see what the gate would say
            // without the rollback.
            var marked = EvaluateAt(license, provisionalStartUtc, clockHighWaterMarkUtc, options);
            var realtimeAllowed = realtime.State == SalesAuthorizationState.Allowed;
            var markedAllowed = marked.State == SalesAuthorizationState.Allowed;
            // Only disagreement matters. If both evaluations allow or both block, the realtime
            // result stands.
            if (realtimeAllowed != markedAllowed)
            {
                return new SalesAuthorizationSnapshot(
                    SalesAuthorizationState.TimeVerificationRequired,
                    SalesBlockReasons.TimeVerificationRequired,
                    BlockedSinceUtc: clockHighWaterMarkUtc,
                    ExpiresAtUtc: marked.ExpiresAtUtc ?? realtime.ExpiresAtUtc,
                    DaysRemaining: 0,
                    WarningLevel: TrialWarningLevel.Critical);
            }
        }
        // Without rollback, or with agreeing evaluations, the result reflects the current clock.
        return realtime;
    }

    private static SalesAuthorizationSnapshot EvaluateProvisional(DateTime? provisionalStartUtc, DateTime t, TrialOptions options)
    {
        if (provisionalStartUtc is null)
        {
            // Server/unattended bootstrap: nobody did the GUI flow to record the start.
            // Documented, intentional deviation — no clock, no lock.
            return Allowed(SalesBlockReasons.PreSetup, expiresAt: null, options.ProvisionalDays, TrialWarningLevel.None, nextTransition: null);
        }
        // Example: with 14 provisional days, the period ends exactly 14 days after the recorded
        // start instant.
        var expiresAt = provisionalStartUtc.Value.AddDays(options.ProvisionalDays);
        if (t < expiresAt)
        {
            // The count is rounded up: 13.2 days remaining reports 14. At 0.1 days it still
            // reports 1.
            var daysRemaining = DaysBetween(t, expiresAt);
            return Allowed(SalesBlockReasons.Ok, expiresAt, daysRemaining, ProvisionalLadder(daysRemaining), nextTransition: expiresAt);
        }
        // Both the block start and the expiry are the expiry instant, and there is no next
        // transition, so EnsureFresh stops recomputing.
        return Blocked(SalesBlockReasons.SalesProvisionalExpired, expiresAt, expiresAt);
    }

    private static SalesAuthorizationSnapshot Allowed(string reasonCode, DateTime? expiresAt, int daysRemaining, TrialWarningLevel warning, DateTime? nextTransition) =>
        new(SalesAuthorizationState.Allowed, reasonCode, BlockedSinceUtc: null, ExpiresAtUtc: expiresAt, daysRemaining, warning, NextTransitionUtc: nextTransition);

    private static SalesAuthorizationSnapshot Blocked(string reasonCode, DateTime blockedSince, DateTime expiresAt) =>
        new(SalesAuthorizationState.Blocked, reasonCode, blockedSince, expiresAt, DaysRemaining: 0, WarningLevel: TrialWarningLevel.Critical, NextTransitionUtc: null);

    /// <summary>
    /// The result is clamped to zero, so a past deadline never yields negative days.
    /// </summary>
    private static int DaysBetween(DateTime from, DateTime to) => (int)Math.Max(0, Math.Ceiling((to - from).TotalDays));

    /// <summary>
    /// 31 days gives None and 30 gives Info. 3 or fewer gives Critical.
    /// </summary>
    private static TrialWarningLevel LicenseLadder(int daysRemaining) => daysRemaining switch
    {
        > 30 => TrialWarningLevel.None,
        > 14 => TrialWarningLevel.Info,
        > 3 => TrialWarningLevel.Warning,
        _ => TrialWarningLevel.Critical
    };

    /// <summary>
    /// The provisional ladder never returns None. 8 days gives Info, 4 gives Warning, and 3 or
    /// fewer gives Critical.
    /// </summary>
    private static TrialWarningLevel ProvisionalLadder(int daysRemaining) => daysRemaining switch
    {
        > 7 => TrialWarningLevel.Info,
        > 3 => TrialWarningLevel.Warning,
        _ => TrialWarningLevel.Critical
    };
}

public enum SalesAuthorizationState
{
    Allowed,
    Blocked,
    /// <summary>
    /// The system clock cannot be trusted to decide whether this deadline has
    /// passed (rollback signal): neither allowed nor blocked until verified.
    /// </summary>
    TimeVerificationRequired
}

/// <summary>
/// External reason-code vocabulary for <see cref="SalesAuthorizationSnapshot.ReasonCode"/>
/// — a wire contract, never an on-disk name.
/// </summary>
public static class SalesBlockReasons
{
    public const string Ok = "OK";
    /// <summary>Owner setup has not recorded the provisional start yet.</summary>
    public const string PreSetup = "PRE_SETUP";
    /// <summary>The licensed trial window is over.</summary>
    public const string SalesTrialExpired = "SALES_TRIAL_EXPIRED";
    /// <summary>The unlicensed provisional period ended; sales is blocked.</summary>
    public const string SalesProvisionalExpired = "SALES_PROVISIONAL_EXPIRED";
    /// <summary>The clock cannot be trusted to evaluate the deadlines.</summary>
    public const string TimeVerificationRequired = "TIME_VERIFICATION_REQUIRED";
}

public enum TrialWarningLevel
{
    /// <summary>No warning applies.</summary>
    None,
    Info,
    Warning,
    Critical
}

public sealed record SalesAuthorizationSnapshot(
    SalesAuthorizationState State,
    string ReasonCode,
    DateTime? BlockedSinceUtc,
    DateTime? ExpiresAtUtc,
    int DaysRemaining,
    TrialWarningLevel WarningLevel,
    DateTime? NextTransitionUtc = null);
