/*
 * Gathers everything one ticket's receipt shows from the tenant database using no-tracking reads,
 * then passes it all to PrintService.BuildReceiptDataJson, which returns the payload string. The
 * lookups are awaited one after another, because an EF Core DbContext does not allow concurrent
 * operations.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.Services;
using Alnerio.Domain.POS.Aggregates;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Builds the full receipt payload for a ticket. The issuance kind and any stamp are added by
/// <see cref="IssuancePayload.Stamp"/> afterwards; this is the bill itself.
/// </summary>
public static class ReceiptPayloadBuilder
{
    public static async Task<string> BuildAsync(
        ITenantDbContext db,
        Ticket ticket,
        Guid userId,
        Guid? terminalId,
        string? documentName,
        CancellationToken ct)
    {
        var branding = await ReceiptBranding.LoadAsync(db, ticket.TenantId, ticket.BranchId, ct);
        // The department is queried only when the ticket has a DepartmentId; with no id or no
        // matching row, both department names reach the payload as null.
        var department = ticket.DepartmentId is { } dept
            ? await db.Departments.AsNoTracking().Where(d => d.Id == dept)
                .Select(d => new { d.NameAr, d.NameEn }).FirstOrDefaultAsync(ct)
            : null;
        // With no terminal id or no matching terminal, terminalName stays null.
        var terminalName = terminalId is { } tid
            ? await db.Terminals.AsNoTracking().Where(t => t.Id == tid).Select(t => t.Name).FirstOrDefaultAsync(ct)
            : null;
        // A missing ticket type leaves type null, so its name, code and colour all pass through as
        // null.
        var type = await db.TicketTypes.AsNoTracking()
            .Where(t => t.Id == ticket.TicketTypeId)
            .Select(t => new { t.NameAr, t.NameEn, t.Code, t.Color })
            .FirstOrDefaultAsync(ct);
        var user = await db.UserProfiles.AsNoTracking()
            .Where(u => u.Id == userId).Select(u => u.FullName).FirstOrDefaultAsync(ct);

        var lots = await ReceiptLots.LoadAsync(db, ticket, ct);

        // documentName travels inside PrintPayloadNames through its initializer, not as a separate
        // argument.
        return PrintService.BuildReceiptDataJson(
            ticket,
            businessName: branding.BusinessName,
            branchName: branding.BranchName,
            branchAddress: branding.BranchAddress,
            branchPhone: branding.BranchPhone,
            taxId: branding.TaxId,
            cashierName: user,
            ticketTypeNameAr: type?.NameAr,
            ticketTypeNameEn: type?.NameEn,
            ticketTypeCode: type?.Code,
            ticketTypeColor: type?.Color,
            receiptFooter: branding.ReceiptFooter,
            lotsByLine: lots,
            names: new PrintPayloadNames(department?.NameAr, department?.NameEn, terminalName)
            {
                DocumentName = documentName,
            });
    }
}
