namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// حركة تصحيح (إضافة/تعديل/خصم) على رصيد اليوم من قِبل مشغّل، مع الرصيد قبلها وبعدها.
/// </summary>
public sealed record DailyAvailabilityAdjustmentDto(
    string Kind,
    decimal Quantity,
    decimal RemainingBefore,
    decimal RemainingAfter,
    string? UserName,
    DateTime At);
