/*
 * Holds one stock item's catalogue record for a tenant: its names, type, tracking and costing
 * choices, base unit and active flag. Create checks the required fields before it builds an item
 * that starts active. Activate, Deactivate and ChangeCostingMethod change state and stamp
 * ModifiedAt from the UTC clock. MarkModified only stamps it, for changes made through the public
 * setters.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Inventory.Aggregates;

public class InventoryItem : AggregateRoot, ITenantScoped
{
    public Guid TenantId { get; set; }
    public string? SKU { get; set; }
    public string NameAr { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid? CategoryId { get; set; }
    /// <summary>
    /// Set only by Create, which refuses Guid.Empty; no method here changes it afterwards.
    /// </summary>
    public Guid BaseUomId { get; private set; }
    public string ItemType { get; private set; } = string.Empty;
    public string TrackingMode { get; private set; } = string.Empty;
    public string CostingMethod { get; private set; } = "WeightedAverage";
    public string? Barcode { get; set; }
    public bool AllowNegativeStock { get; set; }
    public bool IsActive { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? ModifiedAt { get; private set; }
    public uint RowVersion { get; set; }

    // Pharmacy-mode-only extensions (ignored by Retail).
    public int? ExpiryReminderDays { get; set; }
    public bool IsControlledSubstance { get; set; }

    // Retail-mode-only extensions (ignored by Pharmacy).
    public int? WarrantyPeriodMonths { get; set; }
    public string? StorageLocation { get; set; }

    private InventoryItem()
    {
    }

    public static InventoryItem Create(Guid tenantId, string? sku, string nameAr, string nameEn,
        string itemType, string trackingMode, Guid baseUomId,
        string costingMethod = "WeightedAverage",
        Guid? id = null)
    {
        if (string.IsNullOrWhiteSpace(nameAr))
            throw new DomainException("INVENTORY_NAME_AR_REQUIRED", "Arabic name is required.");
        // A blank English name takes the Arabic one, so NameEn is never empty after Create; a
        // blank Arabic name throws instead.
        if (string.IsNullOrWhiteSpace(nameEn))
            nameEn = nameAr;
        if (string.IsNullOrWhiteSpace(itemType))
            throw new DomainException("INVENTORY_ITEM_TYPE_REQUIRED", "Item type is required.");
        if (string.IsNullOrWhiteSpace(trackingMode))
            throw new DomainException("INVENTORY_TRACKING_MODE_REQUIRED", "Tracking mode is required.");
        if (baseUomId == Guid.Empty)
            throw new DomainException("INVENTORY_UOM_REQUIRED", "Base unit of measurement is required.");

        // CreatedAt comes from the UTC clock at construction, every new item starts active, and
        // ModifiedAt stays null until a later change.
        var item = new InventoryItem
        {
            TenantId = tenantId,
            SKU = sku,
            NameAr = nameAr,
            NameEn = nameEn,
            ItemType = itemType,
            TrackingMode = trackingMode,
            BaseUomId = baseUomId,
            CostingMethod = costingMethod,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
        };
        // With no id passed, the item keeps the Id its base class gave it; passing one lets the
        // caller fix the id in advance.
        if (id.HasValue) item.Id = id.Value;
        return item;
    }

    /// <summary>
    /// Archives the item. Reversing this is <see cref="Activate"/>.
    /// </summary>
    public void Deactivate()
    {
        // Deactivating an item that is already inactive throws rather than doing nothing, so a
        // repeated archive reaches the caller as an error.
        if (!IsActive)
            throw new DomainException("INVENTORY_ALREADY_INACTIVE", "Inventory item is already inactive.");

        IsActive = false;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>Restores an archived item.</summary>
    public void Activate()
    {
        if (IsActive)
            throw new DomainException("INVENTORY_ALREADY_ACTIVE", "Inventory item is already active.");

        IsActive = true;
        ModifiedAt = DateTime.UtcNow;
    }

    public void ChangeCostingMethod(string costingMethod)
    {
        if (string.IsNullOrWhiteSpace(costingMethod))
            throw new DomainException("COSTING_METHOD_REQUIRED", "Costing method is required.");

        CostingMethod = costingMethod;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stamps ModifiedAt alone, for edits made through the public setters, which do not stamp it
    /// themselves.
    /// </summary>
    public void MarkModified()
    {
        ModifiedAt = DateTime.UtcNow;
    }
}
