using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Application.Inventory.Services;

/// <summary>One line of a stock movement.</summary>
public sealed record StockReceiptLine(
    InventoryItem Item,
    UnitOfMeasurement Uom,
    UnitOfMeasurement BaseUom,
    StoreRef Store,
    decimal Quantity,
    decimal CostPerUnit,
    string? BatchNumber,
    DateTime? ExpiryDate,
    IReadOnlyList<string>? SerialNumbers,
    string? ReferenceType,
    Guid? ReferenceId,
    string? Reason,
    // Machine code for structured audit — null when unknown.
    string? ReasonCode = null);
