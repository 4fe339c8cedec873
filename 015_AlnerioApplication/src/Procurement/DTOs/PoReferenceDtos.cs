namespace Alnerio.Application.Procurement.DTOs;

/// <summary>
/// A purchase order line with its ordered and received quantities.
/// </summary>
public record PurchaseOrderLineDto(
    Guid Id,
    Guid InventoryItemId,
    string ItemNameAr,
    string ItemNameEn,
    decimal QuantityOrdered,
    decimal QuantityReceived,
    Guid UomId,
    string UomName,
    decimal UnitCost,
    decimal LineTotal,
    int LineNumber,
    string Status);

/// <summary>
/// A sales ticket offered as a return reference.
/// </summary>
public sealed record ReturnTicketCandidateDto(
    Guid Id,
    string DisplayNumber,
    int TicketNumber,
    DateTime CreatedAt,
    DateTime? ClosedAt,
    decimal GrandTotal,
    string State);

/// <summary>A page of return-ticket candidates plus a has-more flag.</summary>
public sealed record ReturnTicketSearchResultDto(
    List<ReturnTicketCandidateDto> Candidates,
    bool HasMore);
