/*
 * Describes one receipt issuance and its job list, built from what is stored for the issuance's Id
 * rather than from the entity object passed in, with an optional error message attached.
 */
namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Error defaults to null, so the query can build the record without it. BuildAsync then copies
/// that result with a `with` expression that sets Error to errorOverride even when it is null, so
/// no error from the query is kept.
/// </summary>
public record ReceiptIssuanceDto(
    Guid Id,
    Guid TicketId,
    string Kind,
    int Revision,
    string Origin,
    string DocumentKey,
    string DocumentName,
    string DeliveryState,
    DateTime IssuedAt,
    Guid UserId,
    string UserName,
    Guid? TerminalId,
    string? TerminalName,
    int DispatchGeneration,
    bool OpensDrawer,
    bool DuplicatePossible,
    bool Reconstructed,
    Guid? PreviousIssuanceId,
    Guid? SourceIssuanceId,
    Guid? SplitFromIssuanceId,
    Guid? ReturnId,
    Guid? PaymentId,
    string CopyScope,
    string CopyContent,
    int JobCount,
    int? FinalJobsCompleted,
    int? FinalJobsFailed,
    int? FinalJobsSuperseded,
    DateTime? DeliveryFinalizedAt,
    IReadOnlyList<ReceiptJobDto> Jobs,
    string? Error = null)
{
    /// <summary>The issuance as stored now (re-read, so a recovery's own writes show), with an
    /// optional error text passed through instead of thrown.</summary>
    public static async Task<ReceiptIssuanceDto> BuildAsync(
        Alnerio.Domain.Printing.Issuance.ReceiptIssuance issuance,
        Alnerio.Application.Common.Interfaces.ITenantDbContext db,
        CancellationToken ct,
        string? errorOverride = null)
        => await ReceiptQueries.IssuanceDtoAsync(db, issuance.Id, ct) with { Error = errorOverride };
}
