/*
 * A flat, tenant-scoped modifier group tied to a product by ProductId, with public setters
 * throughout. Create copies its arguments without checking them, generates an Id unless one is
 * passed, and leaves TenantId unset.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Catalog.Entities;

public class ProductModifierGroup : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid ProductId { get; set; }
    public string NameAr { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    public bool AllowMultiple { get; set; }
    public int MinSelections { get; set; }
    public int MaxSelections { get; set; }
    public int SortOrder { get; set; }

    public ProductModifierGroup() { }

    /// <summary>
    /// The defaults give an optional, single-choice group with MinSelections and MaxSelections both
    /// 0. Nothing here checks that the minimum is at most the maximum.
    /// </summary>
    public static ProductModifierGroup Create(
        Guid productId,
        string nameAr,
        string nameEn,
        bool isRequired = false,
        bool allowMultiple = false,
        int minSelections = 0,
        int maxSelections = 0,
        int sortOrder = 0,
        Guid? id = null)
    {
        return new ProductModifierGroup
        {
            Id = id ?? Guid.NewGuid(),
            ProductId = productId,
            NameAr = nameAr,
            NameEn = nameEn,
            IsRequired = isRequired,
            AllowMultiple = allowMultiple,
            MinSelections = minSelections,
            MaxSelections = maxSelections,
            SortOrder = sortOrder,
        };
    }
}
