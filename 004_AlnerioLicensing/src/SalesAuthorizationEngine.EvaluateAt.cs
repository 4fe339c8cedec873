namespace Alnerio.Licensing;

public static partial class SalesAuthorizationEngine
{
    /// <summary>
    /// The gate at instant <paramref name="t"/>. A verified licence (Valid/Grace/ReadOnly) decides
    /// from its own dates, so the same licence can be replayed at the high-water mark; any other
    /// state falls back to the provisional period.
    /// </summary>
    private static SalesAuthorizationSnapshot EvaluateAt(LicenseValidationResult license, DateTime? provisionalStartUtc, DateTime t, TrialOptions options)
    {
        if (license is { State: LicenseState.Valid or LicenseState.Grace or LicenseState.ReadOnly, Payload: { } payload })
        {
            return EvaluateLicensed(payload, t);
        }
        return EvaluateProvisional(provisionalStartUtc, t, options);
    }

    private static SalesAuthorizationSnapshot EvaluateLicensed(LicensePayload payload, DateTime t)
    {
        // Selling stops when the grace window after expiry has passed; a negative GraceDays counts
        // as zero, as in LicenseValidator.
        var salesEndUtc = payload.ExpiresAt.AddDays(Math.Max(0, payload.GraceDays));
        if (t < salesEndUtc)
        {
            var daysRemaining = DaysBetween(t, salesEndUtc);
            return Allowed(SalesBlockReasons.Ok, salesEndUtc, daysRemaining, LicenseLadder(daysRemaining), nextTransition: salesEndUtc);
        }
        return Blocked(SalesBlockReasons.SalesTrialExpired, salesEndUtc, salesEndUtc);
    }
}
