/*
 * Re-issues a refund slip after two read-only checks. The ticket must exist, and the named payment
 * must belong to it with a negative amount. A refund request built by ReceiptSlips is then handed
 * to the ReceiptIssuer, and IssuanceCommandResults maps the outcome into the shared reprint
 * result. Nothing is written here.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Commands;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Re-prints the refund slip for a payment that is a refund (a negative amount) on the ticket.
/// The slip is an independent re-issue, so the refund payment itself is untouched.
/// </summary>
public class PrintRefundSlipCommandHandler : IRequestHandler<PrintRefundSlipCommand, ReprintReceiptResult>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly ReceiptIssuer _issuer;

    public PrintRefundSlipCommandHandler(ITenantDbContext db, ICurrentTenantService tenant, ReceiptIssuer issuer)
    {
        _db = db;
        _tenant = tenant;
        _issuer = issuer;
    }

    public async Task<ReprintReceiptResult> Handle(PrintRefundSlipCommand request, CancellationToken ct)
    {
        // Only Id and BranchId are loaded. A missing ticket raises NotFoundException before any
        // payment is looked at.
        var ticket = await _db.Tickets.AsNoTracking()
            .Where(t => t.Id == request.TicketId)
            .Select(t => new { t.Id, t.BranchId })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Ticket), request.TicketId);

        // A payment with a zero or positive amount, on another ticket, or not existing at all
        // fails this single check, so each case gets the same domain error.
        var isRefundPayment = await _db.Payments.AsNoTracking()
            .AnyAsync(p => p.Id == request.PaymentId && p.TicketId == ticket.Id && p.Amount < 0, ct);
        if (!isRefundPayment)
        {
            throw new DomainException("RECEIPT_REFUND_NOT_FOUND", "That refund does not exist on this ticket.");
        }

        // The branch comes from the stored ticket rather than from the request, and "Manual" is
        // passed as the final argument.
        var outcome = await _issuer.IssueAsync(
            ReceiptSlips.RefundRequest(_tenant, ticket.BranchId, ticket.Id, request.PaymentId, "Manual"),
            ct);
        return IssuanceCommandResults.ToResult(ticket.Id, outcome);
    }
}
