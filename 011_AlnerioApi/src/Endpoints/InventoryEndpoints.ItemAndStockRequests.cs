using Microsoft.AspNetCore.Mvc;

namespace Alnerio.Api.Endpoints;

/// <summary>
/// Request DTO for updating an inventory item
/// </summary>
public record UpdateInventoryItemRequest(
    string NameAr,
    string NameEn,
    string Description,
    Guid? CategoryId,
    string Barcode,
    string? CostingMethod = null,
    int? WarrantyPeriodMonths = null
);

/// <summary>
/// Request DTO for receiving stock
/// </summary>
public record ReceiveStockRequest(
    Guid BranchId,
    decimal Quantity,
    Guid UomId,
    decimal CostPerUnit,
    string BatchNumber,
    DateTime? ExpiryDate,
    string Reference,
    List<string>? SerialNumbers = null,
    Guid? StoreId = null
);

/// <summary>
/// Request DTO for stock adjustment
/// </summary>
public record AdjustStockRequest(
    Guid BranchId,
    decimal Quantity,
    Guid UomId,
    string Reason,
    List<string>? SerialNumbers = null,
    Guid? StoreId = null
);

/// <summary>
/// Request DTO for recording waste
/// </summary>
public record RecordWasteRequest(
    Guid BranchId,
    decimal Quantity,
    Guid UomId,
    string Reason,
    string? ReasonCode = null,
    List<string>? SerialNumbers = null,
    Guid? StoreId = null
);
