using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Printing.Entities;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Printing.Routing;

/// <summary>
/// The single canonical answer to "which printer prints the receipt of a sale made
/// on this terminal".
///
/// <para>Resolution order:</para>
/// <list type="number">
///   <item><description>the terminal's <c>BoundPrinterId</c>, when set, active, and a
///         Receipt printer (pass <paramref name="terminalId"/> = null to skip this
///         step and go straight to the fallback);</description></item>
///   <item><description>otherwise the Receipt printer on the terminal's own host, when
///         exactly one active Receipt printer lives there;</description></item>
///   <item><description>otherwise the default/typed fallback — the first candidate
///         (default first, then by name) that <see cref="PrinterUsability"/> judges
///         usable; null when no candidate is usable or no Receipt printer exists.</description></item>
/// </list>
/// </summary>
public static class ReceiptPrinterResolver
{
    /// <summary>
    /// Returns null both when no active Receipt printer exists in the branch and when none of them
    /// is judged usable, so callers cannot tell the two cases apart.
    /// </summary>
    public static async Task<Printer?> ResolveAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid branchId,
        Guid? terminalId,
        CancellationToken ct)
    {
        // IsActive participates in every filter, deliberately: a disabled printer is
        // simply not found.
        var candidates = db.Printers.AsNoTracking()
            .Where(p => p.TenantId == tenantId
                && p.BranchId == branchId
                && p.PrinterType == "Receipt"
                && p.IsActive);

        // 1 — per-terminal pin.
        if (terminalId is { } tid)
        {
            // An inactive or unknown terminal skips both the pin and the host step and goes
            // straight to the fallback.
            var terminal = await db.Terminals.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == tid && t.IsActive, ct);
            if (terminal is not null)
            {
                if (terminal.BoundPrinterId is { } boundId)
                {
                    // The pin is looked up through the candidate filter, so a pin to an inactive,
                    // non-Receipt or other-branch printer is ignored rather than returned.
                    var bound = await candidates.FirstOrDefaultAsync(p => p.Id == boundId, ct);
                    if (bound is not null)
                    {
                        return bound;
                    }
                }

                // 1b — the terminal's own host: a Receipt printer whose HostId is the
                // terminal's host needs no pin, as long as it is the only one there.
                // Case-insensitive on purpose, so a host id stored in either case matches.
                var hostId = DeviceHostIds.ForTerminal(tid).ToLower();
                // Take(2) is enough to tell exactly one match from several; with two or more the
                // host gives no answer and resolution falls through.
                var hostMatches = await candidates
                    .Where(p => p.HostId != null && p.HostId.Trim().ToLower() == hostId)
                    .Take(2)
                    .ToListAsync(ct);
                // Matches only a list of exactly one element; zero or two matches both continue to
                // the fallback.
                if (hostMatches is [var hostPrinter])
                {
                    return hostPrinter;
                }
            }
        }

        // 2 — default/typed fallback.
        var fallbacks = await candidates
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.Name)
            .ThenBy(p => p.Id)
            .ToListAsync(ct);

        // Skips loading usability data when there is nothing to judge.
        if (fallbacks.Count == 0)
        {
            return null;
        }

        // 3 — only a usable printer answers; none usable answers null.
        var discovered = await PrinterUsability.LoadAsync(db, tenantId, ct);
        // Usability is checked only in this fallback step; a pinned or sole host printer is
        // returned without it.
        return fallbacks.FirstOrDefault(p => PrinterUsability.ReasonFor(p, discovered) is null);
    }
}
