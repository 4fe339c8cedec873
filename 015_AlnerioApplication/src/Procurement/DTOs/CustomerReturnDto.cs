/*
 * Carries one customer return as an immutable record: its source ticket and order line, item,
 * branch, quantity, reason, status and refund details.
 */
namespace Alnerio.Application.Procurement.DTOs;

/// <summary>
/// The last seven parameters have defaults, so construction may stop after RmaRequestId, and
/// UnitCode then falls back to "EA".
/// </summary>
public record CustomerReturnDto(
    Guid Id,
    Guid TicketId,
    int TicketNumber,
    string TicketDisplayNumber,
    Guid OrderLineId,
    Guid InventoryItemId,
    string ItemNameAr,
    string ItemNameEn,
    Guid BranchId,
    decimal QuantityReturned,
    string ReasonCode,
    string? Notes,
    string Status,
    bool IsRestockable,
    string? OriginalSerialNumber,
    string? OriginalBatchNumber,
    DateTime CreatedAt,
    DateTime? ProcessedAt,
    string? RefundMethod,
    decimal? RefundAmount,
    Guid? RmaRequestId,
    string? ProductNameAr = null,
    string? ProductNameEn = null,
    Guid StoreId = default,
    string StoreName = "",
    string? RefundMethodNameAr = null,
    string? RefundMethodNameEn = null,
    string UnitCode = "EA"
);
