/*
 * Immutable record types carrying inventory data: a barcode lookup result, an item's definition,
 * and one item's stock figures at one branch.
 */
namespace Alnerio.Application.Inventory.DTOs;

public record BarcodeLookupResultDto(
    Guid? ProductId,
    Guid? InventoryItemId,
    string? NameAr,
    string? NameEn,
    string? Barcode,
    string? MatchType,
    decimal? Price,
    string? TrackingMode);

/// <summary>
/// Callers that omit the last two arguments get CostingMethod "WeightedAverage" and no warranty
/// period.
/// </summary>
public record InventoryItemDto(
    Guid Id,
    string SKU,
    string NameAr,
    string? NameEn,
    string? Description,
    Guid? CategoryId,
    string TrackingMode,
    string ItemType,
    Guid BaseUomId,
    string? Barcode,
    bool AllowNegativeStock,
    bool IsActive,
    string CostingMethod = "WeightedAverage",
    int? WarrantyPeriodMonths = null);

/// <summary>
/// Stock, cost and level values apply to one InventoryItemId and BranchId pair.
/// </summary>
public record BranchStockDto(
    Guid Id,
    Guid InventoryItemId,
    Guid BranchId,
    decimal CurrentStock,
    decimal CostPrice,
    decimal MinStockLevel,
    decimal MaxStockLevel,
    decimal ReorderPoint);
