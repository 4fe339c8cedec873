/*
 * Immutable data record for one purchase invoice line, holding item and unit details with Arabic
 * and English names, price figures, batch, expiry and serial data, an optional purchase order line
 * link, and quantity totals in the base unit.
 */
using System;
using System.Collections.Generic;

namespace Alnerio.Application.Procurement.DTOs;

/// <summary>
/// The last two parameters default to empty strings, so callers may leave them out. Record equality
/// compares the two list members by reference, not by their contents.
/// </summary>
public sealed record PurchaseInvoiceLineDto(
    Guid    Id,
    int     LineNumber,
    Guid    InventoryItemId,
    string  ItemNameAr,
    string  ItemNameEn,
    Guid    UomId,
    string  UomName,
    string  UomNameAr,
    decimal Quantity,
    decimal BonusQuantity,
    decimal UnitPrice,
    decimal LineDiscount,
    decimal LineNet,
    decimal UnitCost,
    string  BatchNumber,
    DateTime? ExpiryDate,
    List<string> SerialNumbers,
    Guid?   PurchaseOrderLineId,
    decimal ReceivedBaseQuantity,
    decimal PaidBaseQuantity,
    decimal ReturnedBaseQuantity,
    decimal RemainingBaseQuantity,
    decimal ReturnedNet,
    IReadOnlyList<string> ReturnedPresets,
    string? ItemTrackingMode,
    string? ItemCostingMethod,
    Guid ItemBaseUomId,
    string? ItemBaseUomName = "",
    string? ItemBaseUomNameAr = "");
