/*
 * Reroutes jobs that have waited too long on a printer whose device host is absent or held busy by
 * the backoff. They go to that printer's active fallback, provided the fallback's host is present
 * and not held. Candidate printers come from one query. Each candidate is then checked, and its
 * qualifying jobs are moved with a single set-based update that sets the new printer, the origin
 * printer and the fallback's host key. A zero FallbackAfter, which is also what a negative
 * configured value becomes, turns the mover off.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Printing.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Dispatch;

public static class PrintFallbackMover
{
    /// <summary>
    /// Moves the never-sent jobs that waited longer than <c>FallbackAfter</c> on a printer whose
    /// host is not here, or that is held busy, to that printer's fallback printer when the
    /// fallback is active and can print here. Returns how many jobs moved.
    /// </summary>
    public static async Task<int> MoveAsync(
        ITenantDbContext db, IDeviceHostRegistry hosts, PrintDispatchBackoff backoff, ILogger logger, CancellationToken ct)
    {
        var after = backoff.Options.FallbackAfter;
        if (after <= TimeSpan.Zero) return 0;

        // For example, at 12:00:00 with FallbackAfter of 60 seconds the cutoff is 11:59:00, so a
        // job created at 11:58:30 qualifies.
        var cutoff = backoff.UtcNow - after;
        var held = backoff.HeldPrinters();

        // Only untouched jobs are eligible: never retried, not uncertain, not superseded, not in
        // flight and not moved before. Because a move sets MovedFromPrinterId, each job can move
        // at most once.
        var printerIds = await db.PrintJobs.AsNoTracking()
            .Where(j => (j.Status == "Queued" || j.Status == "Sent") && j.RetryCount == 0 && !j.DeliveryUncertain
                        && j.SupersededAt == null && j.InFlightSince == null && j.MovedFromPrinterId == null
                        && j.CreatedAt < cutoff && j.Printer.FallbackPrinterId != null)
            .Select(j => j.PrinterId)
            .Distinct()
            .ToListAsync(ct);
        var printers = await db.Printers.AsNoTracking().Where(p => printerIds.Contains(p.Id)).ToListAsync(ct);

        var moved = 0;
        foreach (var printer in printers)
        {
            // A printer whose host is present and not held keeps its jobs.
            if (HostIsHere(printer, hosts) && !held.Contains(printer.Id)) continue;

            var fallback = await db.Printers.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == printer.FallbackPrinterId && p.IsActive, ct);
            // The fallback must be active, have its host present and not be held. Otherwise the
            // jobs stay where they are.
            if (fallback is null || !HostIsHere(fallback, hosts) || held.Contains(fallback.Id)) continue;

            var fromId = printer.Id;
            // TerminalId is pointed at the fallback's host key, so the job follows the new
            // printer's host.
            var hostKey = DeviceHostIds.ForPrinter(fallback.HostId);
            // The update applies the same filter again, so a job that changed after the candidate
            // query is left alone. The update runs in the database without loading any entities.
            var count = await db.PrintJobs
                .Where(j => j.PrinterId == fromId && (j.Status == "Queued" || j.Status == "Sent") && j.RetryCount == 0
                            && !j.DeliveryUncertain && j.SupersededAt == null && j.InFlightSince == null
                            && j.MovedFromPrinterId == null && j.CreatedAt < cutoff)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(j => j.PrinterId, fallback.Id)
                    .SetProperty(j => j.MovedFromPrinterId, fromId)
                    .SetProperty(j => j.TerminalId, hostKey), ct);

            if (count > 0)
            {
                moved += count;
                logger.LogWarning(
                    "{Count} job(s) waiting on printer {PrinterId} moved to its fallback printer {FallbackId}",
                    count, fromId, fallback.Id);
            }
        }

        return moved;
    }

    private static bool HostIsHere(Printer printer, IDeviceHostRegistry hosts)
    {
        var key = DeviceHostIds.ForPrinter(printer.HostId);
        // The "server" key counts as present without a registry lookup.
        return key == "server" || hosts.Get(key) != null;
    }
}
