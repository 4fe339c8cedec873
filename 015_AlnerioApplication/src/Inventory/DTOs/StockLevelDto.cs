/*
 * Immutable record holding one item's stock position, thresholds and status, with optional cost,
 * branch and store details.
 */
using System;

namespace Alnerio.Application.Inventory.DTOs;

/// <summary>
/// Omitted trailing arguments give zero unit cost and max level, weighted-average costing, no
/// branch or store, and an active, non-main store.
/// </summary>
public record StockLevelDto(
    Guid ItemId,
    string NameAr,
    string NameEn,
    string SKU,
    decimal CurrentStock,
    string UomName,
    string UomNameAr,
    decimal ReorderPoint,
    decimal MinStockLevel,
    string Status,
    decimal UnitCost = 0,
    string CostingMethod = "WeightedAverage",
    Guid? BranchId = null,
    Guid? StoreId = null,
    string? StoreName = null,
    bool StoreIsActive = true,
    decimal MaxStockLevel = 0,
    string? BranchName = null,
    bool StoreIsMain = false);
