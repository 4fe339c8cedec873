/*
 * Positional records that carry one stock transfer line and, through its nullable Lots list, any
 * per-lot breakdown of that line.
 */
using System;
using System.Collections.Generic;

namespace Alnerio.Application.Inventory.Transfers;

public sealed record StockTransferLotDto(
    string? BatchNumber,
    DateTime? ExpiryDate,
    decimal Quantity);

/// <summary>
/// Quantity and QuantityInBaseUnit are separate fields, and the Lots list can be null.
/// </summary>
public sealed record StockTransferLineDto(
    Guid Id,
    int SortOrder,
    Guid InventoryItemId,
    string? ItemNameAr,
    string? ItemNameEn,
    string Sku,
    Guid UomId,
    string? UomName,
    string? UomNameAr,
    decimal Quantity,
    decimal QuantityInBaseUnit,
    Guid? BatchStockId,
    string? BatchNumber,
    DateTime? ExpiryDate,
    List<string>? SerialNumbers,
    decimal? CarryingCost,
    List<StockTransferLotDto>? Lots);
