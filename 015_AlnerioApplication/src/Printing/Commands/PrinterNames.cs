using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Printing.Entities;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Commands;

/// <summary>
/// Printer names are unique per <b>branch</b> (not per tenant). This check raises a
/// <see cref="DomainException"/> before the database would reject a duplicate.
///
/// Case-insensitive on a TRIMMED name: "cashier" and "Cashier" in the same branch are the
/// SAME name. The comparison is done in C# on the loaded names, not as a SQL predicate.
/// </summary>
public static class PrinterNames
{
    public const string TakenCode = "PRINTER_NAME_TAKEN";

    /// <summary>Throws <see cref="DomainException"/> (PrinterNameTaken) when another
    /// printer of THIS branch already has the same (trimmed, ordinal-ignore-case) name.
    /// A printer can rename itself onto its own name (<paramref name="exceptPrinterId"/>).</summary>
    public static async Task EnsureFreeAsync(ITenantDbContext db, Guid tenantId, Guid branchId,
        string name, Guid? exceptPrinterId, CancellationToken ct)
    {
        // Trimming both sides means " Cashier " and "cashier" clash; a whitespace-only name trims
        // to empty and only matches other blank names.
        var wanted = name.Trim();
        // Loads every name of the branch because the trim-and-ignore-case comparison runs in
        // memory, not in SQL.
        var names = await db.Printers
            .AsNoTracking()
            .Where(p => p.TenantId == tenantId && p.BranchId == branchId
                && (exceptPrinterId == null || p.Id != exceptPrinterId))
            .Select(p => p.Name)
            .ToListAsync(ct);

        // The first clashing name is reported exactly as stored, untrimmed, so the message shows
        // what the other printer is really called.
        var clash = names.FirstOrDefault(n => string.Equals(n.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        if (clash != null) throw Taken(clash);
    }

    /// <summary>
    /// The returned exception carries TakenCode and the clashing name in Details.
    /// </summary>
    public static DomainException Taken(string name) =>
        new(TakenCode, $"Another printer of this branch is already named '{name}'.")
        {
            Details = new { name }
        };
}
