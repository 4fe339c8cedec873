/*
 * Re-issues a return document for a customer return after loading its ticket, branch and status
 * and requiring the status to be exactly "Processed". The request goes through ReceiptSlips to the
 * ReceiptIssuer. The outcome is mapped into the reprint result keyed by the return's ticket, not
 * by the return itself.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Commands;
using Alnerio.Domain.Common;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Re-prints the return document for a processed customer return. Only a processed return has a
/// return document, so any other status is refused with a domain error.
/// </summary>
public class PrintReturnDocumentCommandHandler : IRequestHandler<PrintReturnDocumentCommand, ReprintReceiptResult>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly ReceiptIssuer _issuer;

    public PrintReturnDocumentCommandHandler(ITenantDbContext db, ICurrentTenantService tenant, ReceiptIssuer issuer)
    {
        _db = db;
        _tenant = tenant;
        _issuer = issuer;
    }

    public async Task<ReprintReceiptResult> Handle(PrintReturnDocumentCommand request, CancellationToken ct)
    {
        // Only TicketId, BranchId and Status are read. An unknown return id raises
        // NotFoundException.
        var customerReturn = await _db.CustomerReturns.AsNoTracking()
            .Where(x => x.Id == request.ReturnId)
            .Select(x => new { x.TicketId, x.BranchId, x.Status })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(CustomerReturn), request.ReturnId);

        // This is an exact, case-sensitive string match. Any other value, including "processed" in
        // lower case, is refused.
        if (customerReturn.Status != "Processed")
        {
            throw new DomainException("RECEIPT_RETURN_NOT_PROCESSED", "Only a processed return has a return slip.");
        }

        var outcome = await _issuer.IssueAsync(
            ReceiptSlips.ReturnRequest(_tenant, customerReturn.BranchId, customerReturn.TicketId, request.ReturnId, "Manual"),
            ct);
        // The result uses the return's TicketId, in the same way the refund slip handler uses the
        // ticket's id.
        return IssuanceCommandResults.ToResult(customerReturn.TicketId, outcome);
    }
}
