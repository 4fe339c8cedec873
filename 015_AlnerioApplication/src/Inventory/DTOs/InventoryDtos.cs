namespace Alnerio.Application.Inventory.DTOs;

/// <summary>
/// ConversionFactor is a decimal scale relating this unit to others in the same GroupName; a unit
/// with IsBaseUnit set is the reference within its group.
/// </summary>
public record UomDto(
    Guid Id, string GroupName, string Name, string NameAr, decimal ConversionFactor, bool IsBaseUnit);

/// <summary>
/// A single component line of a recipe. The quantity is expressed in
/// <see cref="UomId"/>.
/// </summary>
public record RecipeLineDto(
    Guid InventoryItemId, string ItemNameAr, string ItemNameEn,
    decimal Quantity, Guid UomId, string UomName, string UomNameAr);

/// <summary>
/// Shrinkage audit line: the difference between the recorded running balance
/// and the calculated total. A non-zero drift indicates a leak or a silently
/// dropped stock movement.
/// </summary>
public record StockDiscrepancyDto(
    Guid InventoryItemId, string ItemNameAr, string ItemNameEn,
    Guid BranchId, decimal RecordedStock, decimal CalculatedStock, decimal Drift,
    string TrackingMode = "Basic",
    Guid StoreId = default,
    string StoreName = "");
