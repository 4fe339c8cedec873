namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// One row of the daily-availability chart — a calendar day for one product.
/// A plain, EF-free record: each quantity is a <c>decimal</c> a test can assert directly.
/// </summary>
public sealed record DailyAvailabilityRowDto(
    Guid ProductId,
    string UnitCode,
    string Policy,
    string OverSell,
    DateOnly BusinessDate,
    decimal Opening,
    decimal Added,
    decimal Corrected,
    decimal Sold,
    decimal GivenBack,
    decimal Remaining,
    bool DayClosed,
    bool Projected);
