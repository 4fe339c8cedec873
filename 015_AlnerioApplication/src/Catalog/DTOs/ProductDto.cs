using System.Text.Json.Serialization;
using Alnerio.Domain.Catalog.Enums;

namespace Alnerio.Application.Catalog.DTOs;

/// <summary>
/// Positional record carrying one catalog item; the required parameters always serialize, while the
/// attributed optional ones are dropped from JSON when null, and the three timed-billing minutes
/// when zero, so clients must treat an absent field as its default. RowVersion is only written when
/// set, so a payload without it carries no concurrency version. Existing comments are Arabic;
/// SoldBy defaults to Unit with unit "EA", zero quantity decimals and factor 1.
/// </summary>
public record ProductDto(
    Guid Id,
    string NameAr,
    string NameEn,
    ProductType ProductType,
    decimal Price,
    string Currency,
    Guid? CategoryId,
    string? Barcode,
    string? EtaItemCode,
    bool IsActive,
    Guid? InventoryItemId,
    string TrackingMode,
    bool RequiresSerialSelection,
    Guid? SerialInventoryItemId,
    bool HasRecipe,
    bool IsReturnable,
    bool HasImage = false,
    int? ImageVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    List<RecipeIngredientDto>? RecipeIngredients = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TileColor = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? SellingStoreStock = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    List<OtherStoreStockDto>? OtherStores = null,
    // ─── وضع البيع بالكيلو/بالوحدة ───
    ProductSoldBy SoldBy = ProductSoldBy.Unit,
    string UnitCode = "EA",
    int QuantityDecimals = 0,
    decimal InventoryUnitFactor = 1m,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ScaleCode = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int TimedBlockMinutes = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int TimedMinimumMinutes = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int TimedGraceMinutes = 0,
    bool HasModifiers = false,
    // محطة التحضير المُسنَدة للصنف؛ null = لا محطة مُسنَدة.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? StationEntityTypeId = null,
    // رقم إصدار الصف (optimistic concurrency).
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    uint? RowVersion = null);
