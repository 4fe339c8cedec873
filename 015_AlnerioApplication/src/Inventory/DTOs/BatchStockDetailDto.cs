namespace Alnerio.Application.Inventory.DTOs;

/// <summary>
/// تفاصيل دفعة مخزون مع بيانات الصنف ومعلومات حالة الصلاحية
/// </summary>
public record BatchStockDetailDto(
    Guid Id,
    Guid InventoryItemId,
    string ItemNameAr,
    string ItemNameEn,
    string ItemSKU,
    Guid BranchId,
    string BatchNumber,
    DateTime? ExpiryDate,
    decimal InitialQuantity,
    decimal RemainingQuantity,
    decimal CostPerUnit,
    DateTime CreatedAt,
    string? ExpiryStatus = null,
    Guid? StoreId = null,
    string? StoreName = null);
