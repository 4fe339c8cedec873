/*
 * A flat, tenant-scoped record for one modifier, linked to its group only by ModifierGroupId, with
 * every property publicly settable. Create copies its arguments without checking them and
 * generates an Id unless one is passed. It leaves TenantId empty and defaults to an active
 * modifier with a zero adjustment.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Catalog.Entities;

public class ProductModifierEntity : ITenantScoped
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid ModifierGroupId { get; set; }
    public string NameAr { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public decimal PriceAdjustment { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }

    public ProductModifierEntity() { }

    public static ProductModifierEntity Create(
        Guid modifierGroupId,
        string nameAr,
        string nameEn,
        decimal priceAdjustment = 0,
        bool isActive = true,
        int sortOrder = 0,
        Guid? id = null)
    {
        return new ProductModifierEntity
        {
            Id = id ?? Guid.NewGuid(),
            ModifierGroupId = modifierGroupId,
            NameAr = nameAr,
            NameEn = nameEn,
            PriceAdjustment = priceAdjustment,
            IsActive = isActive,
            SortOrder = sortOrder,
        };
    }
}
