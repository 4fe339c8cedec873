using System.ComponentModel.DataAnnotations;

namespace Alnerio.Application.Procurement.DTOs;

/// <summary>
/// Row shown in the supplier-returns list — header level only (no lines), enough to
/// understand where a return is without fetching the detail.
/// </summary>
public sealed record SupplierReturnSummaryDto(
    Guid Id,
    string Number,
    Guid SupplierId,
    string SupplierNameAr,
    string SupplierNameEn,
    Guid BranchId,
    string BranchName,
    Guid? PurchaseInvoiceId,
    string? PurchaseInvoiceNumber,
    string Reason,
    decimal NetTotal,
    decimal CarryingCost,
    decimal RefundNow,
    string? CreditNoteReference,
    decimal? CreditedAmount,
    DateTime CreatedAt,
    int LineCount,
    string TimeZone,
    string StoreName = "");

/// <summary>A suggested price per base unit for a supplier return line, with where it
/// came from.</summary>
public sealed record SupplierReturnPriceHintDto(
    Guid InventoryItemId,
    decimal PricePerBaseUnit,
    string Source,
    string? PurchaseInvoiceNumber);
