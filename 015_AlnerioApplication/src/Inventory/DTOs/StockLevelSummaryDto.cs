namespace Alnerio.Application.Inventory.DTOs;

/// <summary>
/// <c>StockLevelSummaryDto</c> - aggregate KPI rollup for the
/// stock-levels screen header band: total stock value plus the
/// number of low, out-of-stock and total rows.
/// </summary>
public record StockLevelSummaryDto(
    decimal TotalValue,
    int LowCount,
    int OutCount,
    int RowCount);
