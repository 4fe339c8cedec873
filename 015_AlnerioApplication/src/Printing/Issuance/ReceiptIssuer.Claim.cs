using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.POS.Commands;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Issuance;

public sealed partial class ReceiptIssuer
{
    /// <summary>An operator's own request, or one a caller's transaction deferred: claimed on a
    /// fresh connection, then the created jobs are pushed to their printers once the claim has
    /// committed.</summary>
    public async Task<IssuanceOutcome> ClaimManualAsync(IssuanceRequest request, CancellationToken ct)
    {
        var outcome = await ClaimAsync(request, ct);
        if (outcome.Status == IssuanceStatus.Issued)
        {
            using var scope = NewScope(request);
            await AfterCommitAsync(scope.ServiceProvider, outcome, ct);
        }

        return outcome;
    }

    /// <summary>A failure before the claim transaction opened: the document's stored settings
    /// could not be read.</summary>
    private static bool StartupFailed(Exception ex) => ex is System.Text.Json.JsonException;
}

/// <summary>The claim met a busy or transient database error; it is tried again after a pause.</summary>
public sealed class ReceiptIssuerPendingException(Exception inner)
    : Exception("The receipt claim met a transient database error.", inner);

/// <summary>The issuance insert lost a unique index to a concurrent claim of the same ticket.</summary>
public sealed class ReceiptIssuanceCollisionException(
    IssuanceCollision collision, Guid ticketId, string documentKey, string? dedupKey, Exception inner)
    : Exception("The receipt issuance collided with a concurrent issuance.", inner)
{
    public IssuanceCollision Collision { get; } = collision;
    public Guid TicketId { get; } = ticketId;
    public string DocumentKey { get; } = documentKey;
    public string? DedupKey { get; } = dedupKey;
}

/// <summary>The pauses between claim attempts of a pending claim.</summary>
public static class DrainConvention
{
    public static readonly IReadOnlyList<TimeSpan> ReentrySchedule =
        [TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(1)];
}

/// <summary>Reads the issuance that won the race a claim lost.</summary>
public static class ReceiptIssuanceCollisionReadback
{
    public static async Task<IssuanceOutcome> ResolveAsync(Exception collision, Common.Interfaces.ITenantDbContext db, CancellationToken ct)
    {
        if (collision is not ReceiptIssuanceCollisionException c)
        {
            return new IssuanceOutcome(IssuanceStatus.Failed);
        }

        // The winner holds the same dedup key; a lost revision race is answered by the newest
        // issuance of the document.
        var winner = await db.ReceiptIssuances.AsNoTracking()
            .Where(i => i.TicketId == c.TicketId && i.DocumentKey == c.DocumentKey
                && (c.DedupKey == null || i.DedupKey == c.DedupKey))
            .OrderByDescending(i => i.CreatedAt)
            .Select(i => (Guid?)i.Id)
            .FirstOrDefaultAsync(ct);

        return winner is null
            ? new IssuanceOutcome(IssuanceStatus.Failed)
            : new IssuanceOutcome(IssuanceStatus.AlreadyIssued) { ExistingIssuanceId = winner };
    }
}

/// <summary>Turns an issuance outcome into the answer of the print commands.</summary>
public static class IssuanceCommandResults
{
    public static Task<IssuanceOutcome> ClaimManualAsync(ReceiptIssuer issuer, IssuanceRequest request, CancellationToken ct)
        => issuer.ClaimManualAsync(request, ct);

    /// <summary>Refusals and a missing ticket or document end the command with an error; every
    /// other outcome answers with the jobs it produced.</summary>
    public static ReprintReceiptResult ToResult(Guid ticketId, IssuanceOutcome outcome) => outcome.Status switch
    {
        IssuanceStatus.Refused or IssuanceStatus.VatOnRequiresOriginal or IssuanceStatus.VatTaxpayer
            => throw new DomainException(outcome.RefusalCode ?? "RECEIPT_REFUSED", "The receipt was refused.")
            {
                Details = outcome.RefusalDetails,
            },
        IssuanceStatus.NeedsConfirmation
            => throw new DomainException("CONFIRMATION_REQUIRED",
                $"This print produces {outcome.PlannedJobs} job(s); confirm to print them.")
            {
                Details = new { plannedJobs = outcome.PlannedJobs },
            },
        IssuanceStatus.TicketNotFound => throw new NotFoundException(nameof(Ticket), ticketId),
        IssuanceStatus.DocumentNotFound => throw new DomainException("PRINT_DOCUMENT_NOT_FOUND",
            "That print document does not exist or is switched off."),
        IssuanceStatus.PrintingDisabled => throw new DomainException("PRINTING_DISABLED",
            "Printing is switched off."),
        IssuanceStatus.Failed => throw new DomainException("RECEIPT_ISSUANCE_FAILED",
            outcome.Print.Problems.FirstOrDefault()?.Detail ?? "The receipt could not be issued."),
        _ => new ReprintReceiptResult(
            ticketId,
            outcome.Print.Jobs.Count,
            outcome.Print.HostOffline,
            outcome.Issuance?.Kind,
            outcome.Issuance?.Id ?? outcome.ExistingIssuanceId),
    };
}
