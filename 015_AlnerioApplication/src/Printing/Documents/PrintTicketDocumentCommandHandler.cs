namespace Alnerio.Application.Printing.Documents;

using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Commands;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Mediation;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

/// <summary>
/// Prints one logical document from the catalogue for a ticket. <c>TicketReceipt</c> is the same
/// on-demand reprint the register uses (<see cref="ReprintReceiptResult"/>); any other whole-
/// ticket document — a kitchen slip, a ticket copy — is claimed as its own job.
/// </summary>
public class PrintTicketDocumentCommandHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    ReceiptIssuer issuer,
    Microsoft.Extensions.Logging.ILogger<PrintTicketDocumentCommandHandler> logger)
    : IRequestHandler<PrintTicketDocumentCommand, ReprintReceiptResult>
{
    public async Task<ReprintReceiptResult> Handle(PrintTicketDocumentCommand request, CancellationToken ct)
    {
        // The ticket lookup has no tenant filter of its own, while the document lookup adds one by
        // hand.
        var ticket = await db.Tickets.AsNoTracking()
            .Where(t => t.Id == request.TicketId)
            .Select(t => new { t.Id, t.BranchId })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Ticket), request.TicketId);

        // Only an active document of the caller's tenant can be picked; an unknown, inactive or
        // other tenant's id fails the same way, so the reply never shows which of these it was.
        var document = await db.PrintDocuments.AsNoTracking()
            .Where(d => d.Id == request.DocumentId && d.TenantId == tenant.TenantId && d.IsActive)
            .Select(d => new { d.Mode, d.BootstrapKey })
            .FirstOrDefaultAsync(ct)
            ?? throw new DomainException("PRINT_DOCUMENT_NOT_FOUND",
                "That print document does not exist or is switched off.");

        // Any mode but WholeTicket is refused here; those documents print the lines of one send,
        // and this command has no send to hand them.
        if (document.Mode != "WholeTicket")
            throw new DomainException("PRINT_DOCUMENT_LINESET_UNSUPPORTED",
                "This document prints the lines of a send; it cannot be printed for a whole ticket.");

        // The branch comes from the ticket rather than the terminal, so the job follows the
        // ticket's branch.
        var issuance = new IssuanceRequest(
            tenant.TenantId,
            ticket.BranchId,
            ticket.Id,
            tenant.UserId,
            tenant.TerminalId,
            IssuanceIntent.OnDemand,
            "Manual")
        {
            // The catalogue is the contract: any WholeTicket document prints, not only the
            // bootstrap receipt the payload handlers were written for.
            DocumentId = request.DocumentId,
            ConfirmUnpaidCorrection = request.ConfirmUnpaidCorrection,
            ConfirmAboveJobs = request.ConfirmManyJobs ? null :
                (await Settings.Behaviour.ShopBehaviour.LoadAsync(db, tenant.TenantId, ct)).ConfirmAboveJobs,
        };
        // The result kind and job count come from the issuer's outcome, so they can differ from
        // what the request hoped for.
        var outcome = await issuer.ClaimManualAsync(issuance, ct);
        var result = IssuanceCommandResults.ToResult(ticket.Id, outcome);

        logger.LogInformation(
            "Printed document {DocumentId} for ticket {TicketId} as {Kind}: {Count} job(s)",
            request.DocumentId, request.TicketId, result.Kind, result.JobCount);
        return result;
    }
}
