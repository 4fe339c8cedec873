namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// One product's daily-availability settings for a branch — a plain DTO.
/// </summary>
public sealed record ProductDailyAvailabilityDto(
    Guid BranchId,
    string Policy,
    decimal ResetQuantity,
    string OverSell,
    bool IsActive,
    bool HasOpenDay,
    decimal? TodayRemaining = null,
    decimal? ContinueAt = null);
