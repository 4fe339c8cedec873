namespace Alnerio.Application.Inventory.Queries.Reports;

/// <summary>
/// DTO for shift waste report
/// </summary>
public record ShiftWasteReportDto(
    Guid? ShiftId,
    DateTime PeriodStart,
    DateTime PeriodEnd,
    List<ShiftWasteItemDto> Items,
    List<ShiftWasteByReasonDto> ByReason,
    decimal TotalWasteQuantity,
    decimal TotalWasteCost,
    decimal SalesRevenue,
    decimal WastePercentOfSales,
    string Currency
);
