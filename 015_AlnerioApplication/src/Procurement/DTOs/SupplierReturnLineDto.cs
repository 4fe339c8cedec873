namespace Alnerio.Application.Procurement.DTOs;

/// <summary>Return line — item + quantity + which original invoice line it traces back to.</summary>
public sealed record SupplierReturnLineDto(
    Guid Id,
    int LineNumber,
    Guid InventoryItemId,
    string? ItemNameAr,
    string? ItemNameEn,
    Guid UomId,
    string? UomName,
    string? UomNameAr,
    decimal Quantity,
    decimal QuantityInBaseUnit,
    decimal UnitPrice,
    decimal LineNet,
    string PricePreset,
    Guid? PurchaseInvoiceLineId,
    // ── Fungible carrier coordinate propagation ──
    Guid? BatchStockId,
    string? BatchNumber,
    DateTime? ExpiryDate,
    List<string> SerialNumbers,
    // ── Landed-cost snapshot ──
    decimal CarryingCost);
