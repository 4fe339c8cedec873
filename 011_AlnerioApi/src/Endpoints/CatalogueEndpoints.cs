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
}
