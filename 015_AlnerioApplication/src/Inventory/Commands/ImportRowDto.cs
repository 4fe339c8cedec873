/*
 * Holds one import row, with every field kept as a raw string.
 */
namespace Alnerio.Application.Inventory.Commands;

public record ImportRowDto(
    string NameAr,
    string NameEn,
    string SKU,
    string Barcode,
    string ItemType,
    string TrackingMode,
    string CostingMethod,
    string UomName);
