/*
 * A priced variant of a product, with bilingual names and an optional barcode. Only code in the
 * same assembly can construct one, and it starts active.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Domain.Catalog.Entities;

public class ProductVariant : Entity
{
    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;
    public decimal Price { get; private set; }
    public string? Barcode { get; private set; }
    public bool IsActive { get; private set; }
    public int SortOrder { get; private set; }

    // Factory-controlled construction (aggregate child).
    internal ProductVariant(
        Guid id,
        string nameAr,
        string nameEn,
        decimal price,
        string? barcode,
        int sortOrder)
        : base(id)
    {
        NameAr = nameAr;
        NameEn = nameEn;
        Price = price;
        // Barcode may be null, and no format or uniqueness check is made here.
        Barcode = barcode;
        IsActive = true;
        SortOrder = sortOrder;
    }

    private ProductVariant() { } // EF Core

    /// <summary>
    /// Update rewrites every field except IsActive and accepts any price or barcode without checks.
    /// The active flag changes only through Activate and Deactivate.
    /// </summary>
    public void Update(string nameAr, string nameEn, decimal price, string? barcode, int sortOrder)
    {
        NameAr = nameAr;
        NameEn = nameEn;
        Price = price;
        Barcode = barcode;
        SortOrder = sortOrder;
    }

    public void Deactivate() => IsActive = false;
    public void Activate() => IsActive = true;
}
