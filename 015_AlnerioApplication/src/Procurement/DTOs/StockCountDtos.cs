using System;
using System.Collections.Generic;

namespace Alnerio.Application.Procurement.DTOs;

/// <summary>
/// DTO representing a stock count document with all its lines
/// </summary>
public record StockCountDto(
    Guid Id,
    string? CountNumber,
    Guid BranchId,
    string CountType,
    string Status,
    Guid CountedByUserId,
    Guid? ApprovedByUserId,
    DateTime CreatedAt,
    DateTime? SubmittedAt,
    DateTime? ApprovedAt,
    string? Notes,
    decimal TotalVarianceValue,
    int LineCount,
    int VarianceLineCount,
    List<StockCountLineDto> Lines,
    Guid StoreId = default,
    string? StoreName = ""
);

/// <summary>
/// DTO representing a stock count line
/// </summary>
public record StockCountLineDto(
    Guid Id,
    Guid InventoryItemId,
    string? ItemNameAr,
    string? ItemNameEn,
    decimal SystemQuantity,
    decimal PhysicalQuantity,
    decimal VarianceQuantity,
    string? Notes,
    string TrackingMode = "Basic"
);
