/*
 * Immutable record describing one stock movement of an item in a branch, with quantity in both the
 * entered unit and the base unit.
 */
using System;

namespace Alnerio.Application.Inventory.DTOs;

/// <summary>
/// Batch, expiry, creator name and store are optional and default to null.
/// </summary>
public record StockMovementDto(
    Guid Id,
    Guid InventoryItemId,
    string ItemNameAr,
    Guid BranchId,
    string Type,
    decimal Quantity,
    string UomName,
    decimal QuantityInBaseUnit,
    decimal CostPerUnit,
    string? Reason,
    Guid CreatedByUserId,
    DateTime CreatedAt,
    string? BatchNumber = null,
    DateTime? ExpiryDate = null,
    string? CreatedByUserName = null,
    Guid? StoreId = null,
    string? StoreName = null);
