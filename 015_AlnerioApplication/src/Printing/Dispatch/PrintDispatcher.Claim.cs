using System.Linq.Expressions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Domain.Printing.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Dispatch;

public static partial class PrintDispatcher
{
    /// <summary>Whether a pending job may be claimed here: its printer is served by a host
    /// registered with this instance (the embedded host serves the printers without a host of
    /// their own). A job whose printer is gone is claimable, so it is failed rather than kept.</summary>
    private static Expression<Func<PrintJob, bool>> Claimable(string[] registered, bool serverRegistered)
        => j => j.Printer == null
                || (serverRegistered && (j.Printer.HostId == null
                                         || j.Printer.HostId.Trim() == ""
                                         || j.Printer.HostId.Trim().ToLower() == "server"))
                || (j.Printer.HostId != null && registered.Contains(j.Printer.HostId.Trim().ToLower()));

    /// <summary>The claimable pending jobs of the held printers.</summary>
    private static IQueryable<PrintJob> HeldQuery(ITenantDbContext db, IDeviceHostRegistry hosts, IReadOnlyCollection<Guid> held)
    {
        var (registered, serverRegistered) = RegisteredHosts(hosts);
        return PendingQuery(db).Where(Claimable(registered, serverRegistered)).Where(j => held.Contains(j.PrinterId));
    }

    /// <summary>Claims the next batch of claimable jobs of the printers not held, fairly: the
    /// printers take turns, each in its own order (higher priority first, then oldest), so one
    /// printer's backlog never starves the others.</summary>
    private static async Task<List<PrintJob>> ClaimFairBatchAsync(
        ITenantDbContext db, IDeviceHostRegistry hosts, IReadOnlyCollection<Guid> held, CancellationToken ct)
    {
        var (registered, serverRegistered) = RegisteredHosts(hosts);
        var candidates = await PendingQuery(db)
            .Where(Claimable(registered, serverRegistered))
            .Where(j => !held.Contains(j.PrinterId))
            .OrderByDescending(j => j.Priority).ThenBy(j => j.CreatedAt)
            .Select(j => new { j.Id, j.PrinterId })
            .Take(BatchSize * 10)
            .ToListAsync(ct);

        var queues = candidates.GroupBy(c => c.PrinterId).Select(g => new Queue<Guid>(g.Select(c => c.Id))).ToList();
        var order = new List<Guid>(BatchSize);
        while (order.Count < BatchSize && queues.Any(q => q.Count > 0))
        {
            foreach (var queue in queues.Where(q => q.Count > 0))
            {
                if (order.Count == BatchSize) break;
                order.Add(queue.Dequeue());
            }
        }

        if (order.Count == 0) return [];

        var jobs = await db.PrintJobs
            .Include(j => j.Printer)
            .Include(j => j.Template)
            .Where(j => order.Contains(j.Id))
            .ToListAsync(ct);
        return jobs.OrderBy(j => order.IndexOf(j.Id)).ToList();
    }
}
