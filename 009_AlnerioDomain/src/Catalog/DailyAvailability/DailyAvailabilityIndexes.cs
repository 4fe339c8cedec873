namespace Alnerio.Domain.Catalog.DailyAvailability;

/// <summary>
/// Names of the partial unique indexes, declared once so the model and the
/// migrations refer to a name instead of repeating it.
/// </summary>
public static class DailyAvailabilityIndexes
{
    /// <summary>At most one day per branch with no close.</summary>
    public const string OneOpenDay = "UX_daily_availability_days_one_open";

    /// <summary>Replaying an adjustment is a no-op.</summary>
    public const string AdjustmentIdempotencyKey = "UX_daily_availability_adjustments_IdempotencyKey";
}
