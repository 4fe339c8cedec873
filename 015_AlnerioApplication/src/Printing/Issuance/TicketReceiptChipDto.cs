namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// A sale's latest-document chip.
/// </summary>
public record TicketReceiptChipDto(
    Guid LatestIssuanceId,
    string Kind,
    int Revision,
    string DeliveryState,
    DateTime IssuedAt,
    bool Reconstructed,
    bool Stale,
    int Generation,
    Guid? SaleReceiptIssuanceId,
    bool DuplicatePossible
);
