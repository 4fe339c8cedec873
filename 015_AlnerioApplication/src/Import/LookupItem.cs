namespace Alnerio.Application.Import;

/// <summary>A master chosen by NAME on the sheet, resolved to its id for the service.</summary>
/// <param name="CostingMethod">How the item values its stock; <c>WeightedAverage</c> by default.</param>
public sealed record LookupItem(
    Guid Id, string NameAr, string? NameEn, string Sku, string? Barcode, bool IsActive,
    string TrackingMode, Guid BaseUomId, uint Version,
    string ItemType = "Stocked", string CostingMethod = "WeightedAverage");
