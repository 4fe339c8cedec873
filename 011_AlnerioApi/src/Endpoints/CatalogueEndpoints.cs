using Alnerio.Domain.Catalog.Enums;

namespace Alnerio.Api.Endpoints
{
    /// <summary>Payload for updating a product image.</summary>
    public record SetProductImageRequest(string ImageData);

    /// <summary>Payload for updating calculation types.</summary>
    public record UpdateCalculationTypeRequest(
        string NameAr,
        string NameEn,
        decimal Rate,
        bool IsTax,
        int SortOrder,
        bool? IsQuickAccess = null,
        decimal? MaxDiscountPercent = null,
        bool? IsSurcharge = null,
        CalculationMethod? Method = null,
        CalculationBasis? Basis = null,
        RoundingRule? RoundingRule = null);

    /// <summary>Payload for updating a product price.</summary>
    public record UpdateProductPriceRequest(
        decimal Price,
        string Currency,
        uint? ExpectedRowVersion = null);

    /// <summary>Payload for editing a product; the route id picks the product, null fields stay unchanged.</summary>
    public record UpdateProductRequest(
        string NameAr,
        string NameEn,
        decimal? Price,
        string Currency,
        Guid? CategoryId,
        string? Barcode,
        string? EtaItemCode,
        Guid? InventoryItemId = null,
        bool ClearInventoryLink = false,
        bool? IsReturnable = null,
        string? TileColor = null,
        ProductSoldBy? SoldBy = null,
        string? UnitCode = null,
        int? QuantityDecimals = null,
        decimal? InventoryUnitFactor = null,
        string? ScaleCode = null,
        int? TimedBlockMinutes = null,
        int? TimedMinimumMinutes = null,
        int? TimedGraceMinutes = null,
        Guid? StationEntityTypeId = null,
        uint? ExpectedRowVersion = null,
        bool ClearRecipe = false);

    /// <summary>Payload for deactivating a product.</summary>
    public record DeactivateRequest(string? Reason);

    /// <summary>Payload for reactivating a product.</summary>
    public record ReactivateProductRequest(
        IReadOnlyList<Guid>? RestoreDailyBranchIds = null,
        bool ClearScaleCode = false);

    /// <summary>Payload for updating a category.</summary>
    public record UpdateCategoryRequest(
        string NameAr,
        string NameEn,
        Guid? ParentCategoryId,
        int SortOrder);
}
