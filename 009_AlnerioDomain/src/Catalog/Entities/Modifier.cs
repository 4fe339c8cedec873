/*
 * A modifier inside a group, holding bilingual names, a price adjustment, an active flag and a
 * sort position. Only code in the same assembly can construct one. It starts active.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Domain.Catalog.Entities;

public class Modifier : Entity
{
    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;
    public decimal PriceAdjustment { get; private set; }
    public bool IsActive { get; private set; }
    public int SortOrder { get; private set; }

    // Factory-controlled construction (aggregate child).
    internal Modifier(
        Guid id,
        string nameAr,
        string nameEn,
        decimal priceAdjustment,
        int sortOrder)
        : base(id)
    {
        NameAr = nameAr;
        NameEn = nameEn;
        PriceAdjustment = priceAdjustment;
        IsActive = true;
        SortOrder = sortOrder;
    }

    private Modifier() { } // EF Core

    /// <summary>
    /// Update rewrites the names, the adjustment and the order but leaves IsActive alone. The
    /// active flag changes only through Activate and Deactivate.
    /// </summary>
    public void Update(string nameAr, string nameEn, decimal priceAdjustment, int sortOrder)
    {
        NameAr = nameAr;
        NameEn = nameEn;
        PriceAdjustment = priceAdjustment;
        SortOrder = sortOrder;
    }

    public void Deactivate() => IsActive = false;
    public void Activate() => IsActive = true;
}
