namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// صف واحد = يوم إتاحة لمنتج واحد في قائمة واحدة.
/// <see cref="CloseKind"/>: نوع إغلاق اليوم (<c>Swept</c> للإغلاق الآلي أو <c>Manual</c>)، <c>null</c> بينما اليوم مفتوح.
/// <see cref="WrittenOffBase"/>/<see cref="BaseUnitName"/>: الكمية المهدرة بوحدة المنتج الأساسية.
/// <see cref="WriteOffStatus"/>: <c>WroteOff</c> (هدر مؤكد) أو <c>CashConfirmed</c> (مرتجع)، أو <c>null</c>.
/// <see cref="Adjustments"/>: تصحيحات اليوم.
/// </summary>
public sealed record DailyAvailabilityDayDto(
    Guid DayId,
    Guid ProductId,
    string ProductNameAr,
    string? ProductNameEn,
    string UnitCode,
    DateOnly BusinessDate,
    decimal Opening,
    decimal Added,
    decimal Corrected,
    decimal Sold,
    decimal GivenBack,
    decimal Remaining,
    DateTime OpenedAt,
    DateTime? ClosedAt,
    string? CloseKind,
    decimal Leftover,
    decimal Carried,
    decimal WrittenOffBase,
    string BaseUnitName,
    string? WriteOffStatus,
    List<DailyAvailabilityAdjustmentDto> Adjustments,
    string? BaseUnitNameAr = null);
