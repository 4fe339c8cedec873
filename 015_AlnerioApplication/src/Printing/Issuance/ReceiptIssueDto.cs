namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// A receipt issue's read shape for the Browse-and-Print receipt row.
/// </summary>
public record ReceiptIssueDto(
    Guid IssuanceId,
    Guid TicketId,
    string TicketNumber,
    Guid BranchId,
    string Kind,
    string DeliveryState,
    DateTime IssuedAt,
    int DispatchGeneration,
    bool DuplicatePossible
);
