using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;

namespace Alnerio.Application.Printing;

/// <summary>
/// Shared rules for deriving a session's printing preference from its
/// print routes.
/// </summary>
public static class SlipRouteRule
{
    /// <summary>
    /// Which of this session's slip routes point at a live printer. The
    /// sending till is left out of the lookup. Any other id is kept only when
    /// it is among the tenant's active printers, found in one round-trip. A
    /// row whose printer is gone or inactive does not appear in the result.
    /// </summary>
    public static async Task<HashSet<Guid>> LivePrintersAsync(
        ITenantDbContext db, Guid tenantId,
        IEnumerable<PrinterRouting> slipRows,
        CancellationToken ct)
    {
        // Distinct keeps the IN list short when several routes share a printer.
        var named = slipRows
            .Where(r => r.PrinterId != PrinterRouting.SendingTillPrinterId)
            .Select(r => r.PrinterId)
            .Distinct()
            .ToList();
        // With no named printers, return early so no query is sent; the sending till needs no
        // lookup.
        if (named.Count == 0) return [];

        // named.Contains becomes a SQL IN over the distinct ids, so the tenant filter and IsActive
        // check run in the database; an id from another tenant or an inactive printer never comes
        // back.
        return (await db.Printers
            .AsNoTracking()
            .Where(p => p.TenantId == tenantId && p.IsActive && named.Contains(p.Id))
            .Select(p => p.Id)
            .ToListAsync(ct)).ToHashSet();
    }

    /// <summary>
    /// Does this route turn the till's line-item slip ON? Only a slip-format
    /// route does, and only when its printer is the sending till or one of
    /// the live printers.
    /// </summary>
    public static bool TurnsSlipOn(
        PrinterRouting row, IReadOnlySet<Guid> livePrinters) =>
        row.PrintFormat == PrintFormat.Receipt
        && (row.PrinterId == PrinterRouting.SendingTillPrinterId
            || livePrinters.Contains(row.PrinterId));
}
