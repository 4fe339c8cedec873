namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// One line of the close-day preview: what one product's day would
/// write off on an EARLY close (DES-shared §4.2(e)) — the day's count leftover with
/// its carry policy applied. Read-only.
/// </summary>
public sealed record CloseDayPreviewLineDto(
    Guid ProductId, string UnitCode, DateOnly BusinessDate, string Policy,
    decimal Leftover, decimal Carry, string WriteOffStatus, decimal WriteOffBase,
    string BaseUnitNameAr, string BaseUnitNameEn,
    Guid? StoreId, string? StoreName);
