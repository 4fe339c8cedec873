/*
 * Looks up a ticket's id and branch, then issues a manual correction receipt for it under the
 * current tenant, user and terminal, converting the issuance outcome into a reprint result. An
 * unknown ticket id throws NotFoundException before any issuance work starts.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Commands;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>User action producing a correction used as a customer receipt.</summary>
public class PrintReceiptCorrectionCommandHandler : IRequestHandler<PrintReceiptCorrectionCommand, ReprintReceiptResult>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly ReceiptIssuer _issuer;

    public PrintReceiptCorrectionCommandHandler(ITenantDbContext db, ICurrentTenantService tenant, ReceiptIssuer issuer)
    {
        _db = db;
        _tenant = tenant;
        _issuer = issuer;
    }

    public async Task<ReprintReceiptResult> Handle(PrintReceiptCorrectionCommand request, CancellationToken ct)
    {
        // Read-only projection of just Id and BranchId, since nothing on the ticket is modified
        // here.
        var ticket = await _db.Tickets.AsNoTracking().Where(t => t.Id == request.TicketId)
            .Select(t => new { t.Id, t.BranchId }).FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Ticket", request.TicketId);
        // Correction intent with source "Manual"; the caller's unpaid-correction confirmation is
        // forwarded unchanged alongside the fixed "customer-receipt" bootstrap key.
        var outcome = await IssuanceCommandResults.ClaimManualAsync(_issuer,
            new IssuanceRequest(_tenant.TenantId, ticket.BranchId, ticket.Id, _tenant.UserId, _tenant.TerminalId, IssuanceIntent.Correction, "Manual")
            { BootstrapKey = "customer-receipt", ConfirmUnpaidCorrection = request.ConfirmUnpaidCorrection }, ct);
        return IssuanceCommandResults.ToResult(ticket.Id, outcome);
    }
}
