/*
 * Reprints a ticket's receipt. It loads the ticket's id and branch, fills in default copy options
 * and rejects any other values, and checks that a named issuance belongs to this ticket. It then
 * builds a copy-intent issuance request for the customer receipt, hands it to the receipt issuer,
 * and maps the outcome into the command result, logging the job count. The shop behaviour's
 * confirmation threshold is loaded only for an AsConfigured copy that has not already been
 * confirmed.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Application.Settings.Behaviour;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Printing.Issuance;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public class ReprintReceiptCommandHandler : IRequestHandler<ReprintReceiptCommand, ReprintReceiptResult>
{
    public const int ConfirmJobsAbove = 4;

    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly ReceiptIssuer _issuer;
    private readonly ILogger<ReprintReceiptCommandHandler> _logger;

    public ReprintReceiptCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        ReceiptIssuer issuer,
        ILogger<ReprintReceiptCommandHandler> logger)
    {
        _db = db;
        _tenant = tenant;
        _issuer = issuer;
        _logger = logger;
    }

    public async Task<ReprintReceiptResult> Handle(ReprintReceiptCommand request, CancellationToken ct)
    {
        // The query projects only Id and BranchId without tracking. A missing ticket throws
        // NotFoundException before any option is checked.
        var ticket = await _db.Tickets.AsNoTracking()
            .Where(t => t.Id == request.TicketId)
            .Select(t => new { t.Id, t.BranchId })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Ticket), request.TicketId);

        // Null options get defaults: Scope null with Content "Current" becomes ThisTill/Current.
        // The string patterns are case-sensitive, so "thistill" fails with
        // RECEIPT_COPY_OPTION_INVALID.
        var scope = request.Scope ?? "ThisTill";
        var content = request.Content ?? "AsPrinted";
        if (scope is not ("ThisTill" or "AsConfigured"))
            throw new DomainException(
                "RECEIPT_COPY_OPTION_INVALID", "The copy's place is ThisTill or AsConfigured.");
        if (content is not ("AsPrinted" or "Current"))
            throw new DomainException(
                "RECEIPT_COPY_OPTION_INVALID", "The copy's content is AsPrinted or Current.");

        // An issuance id that belongs to another ticket is reported as not found, so a copy cannot
        // be sourced from a different ticket's receipt.
        if (request.IssuanceId is { } sid)
        {
            var kinds = await _db.ReceiptIssuances.AsNoTracking()
                .AnyAsync(i => i.Id == sid && i.TicketId == ticket.Id, ct);
            if (!kinds) throw new DomainException("RECEIPT_ISSUANCE_NOT_FOUND", "That receipt does not exist.");
        }

        var issuer = _issuer;
        // ConfirmAboveJobs is non-null only for AsConfigured with ConfirmManyJobs false. ThisTill,
        // or AsConfigured with ConfirmManyJobs true, passes null without loading the shop
        // behaviour.
        var issuanceRequest = new IssuanceRequest(
            _tenant.TenantId, ticket.BranchId, ticket.Id,
            _tenant.UserId, _tenant.TerminalId,
            IssuanceIntent.Copy, "Reprint")
        {
            BootstrapKey = "customer-receipt",
            SourceIssuanceId = request.IssuanceId,
            CopyScope = scope,
            CopyContent = content,
            // The shop behaviour sets the threshold unless the request already confirmed.
            ConfirmAboveJobs = scope == "AsConfigured"
                && !request.ConfirmManyJobs
                ? (await ShopBehaviour.LoadAsync(_db, _tenant.TenantId, ct)).ConfirmAboveJobs
                : null,
        };

        var outcome = await issuer.IssueAsync(issuanceRequest, ct);
        // The log line reads Kind and JobCount from the mapped result, not from the raw outcome.
        var result = IssuanceCommandResults.ToResult(ticket.Id, outcome);

        _logger.LogInformation(
            "Reprinted receipt for ticket {TicketId} as {Kind}: {Count} job(s)",
            ticket.Id, result.Kind, result.JobCount);
        return result;
    }
}
