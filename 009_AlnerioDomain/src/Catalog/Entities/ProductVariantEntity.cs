/*
 * A flat, tenant-scoped variant row tied to a product by ProductId. Create checks the Arabic name
 * and the price, but the public setters and parameterless constructor let any values through.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Catalog.Entities;

public class ProductVariantEntity : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid ProductId { get; set; }
    public string NameAr { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string? Barcode { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }

    public ProductVariantEntity() { }

    public static ProductVariantEntity Create(
        Guid productId,
        string nameAr,
        string nameEn,
        decimal price,
        string? barcode = null,
        int sortOrder = 0,
        Guid? id = null)
    {
        // Only the Arabic name is required; NameEn may be empty or whitespace.
        if (string.IsNullOrWhiteSpace(nameAr))
        {
            throw new DomainException("VARIANT_NAME_AR_EMPTY", "Arabic variant name cannot be empty.");
        }

        // Zero passes, so a free variant is allowed; only a strictly negative price throws.
        if (price < 0)
        {
            throw new DomainException("VARIANT_PRICE_NEGATIVE", "Variant price cannot be negative.");
        }

        // TenantId stays Guid.Empty here and must be set by the caller. The variant always starts
        // active.
        return new ProductVariantEntity
        {
            Id = id ?? Guid.NewGuid(),
            ProductId = productId,
            NameAr = nameAr,
            NameEn = nameEn,
            Price = price,
            Barcode = barcode,
            IsActive = true,
            SortOrder = sortOrder,
        };
    }
}
