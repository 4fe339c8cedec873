using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;


using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;


namespace Alnerio.Application.POS.Services;

/// <summary>
/// Tenant-scoped kitchen routing metadata: which products and categories are known
/// kitchen production targets for a branch, through printer routings, Printer
/// document targets or KDS station routings. One query set; no per-line I/O.
/// </summary>
public static class KitchenRoutes
{
    /// <summary>
    /// Loads kitchen refs for a branch: distinct <c>CategoryId</c>/<c>ProductId</c>
    /// targets (never a station id). Categories come from kitchen printer routings,
    /// from Printer <see cref="PrintDocumentTarget"/> rows on active new-lines
    /// <see cref="PrintDocument"/>s and from the routings of the branch's active KDS
    /// stations. A Printer target without a category or an active default station
    /// routes every line.
    /// </summary>
    public static async Task<KitchenRouteMap> LoadAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid? branchId,
        CancellationToken ct)
    {
        var refs = await db.PrinterRoutings.AsNoTracking()
            .Where(r => r.TenantId == tenantId && r.PrintFormat == PrintFormat.KitchenTicket)
            .Select(r => r.CategoryId)
            .ToListAsync(ct);
        var categories = refs.ToHashSet();

        var printDocumentRefs = await db.PrintDocuments.AsNoTracking()
            .Where(d => d.TenantId == tenantId
                && d.IsActive
                && d.Mode == "NewLines")
            .SelectMany(d => d.Targets)
            .Where(t => t.Destination == "Printer")
            .Select(t => t.CategoryId)
            .ToListAsync(ct);

        // A Printer target with a null category is not tied to any category, so it routes every
        // line; only the non-null ids are merged next.
        var routesAll = printDocumentRefs.Any(c => !c.HasValue);
        categories.UnionWith(printDocumentRefs.OfType<Guid>());

        var hasAnyStation = false;
        var products = new HashSet<Guid>();
        // Without a branch, KDS stations are skipped and only tenant-wide printer routings and
        // print documents apply.
        if (branchId is { } branch)
        {
            var stations = await db.KdsStations.AsNoTracking()
                .Where(s => s.BranchId == branch && s.IsActive)
                .Select(s => new { s.Id, s.IsDefault })
                .ToListAsync(ct);
            hasAnyStation = stations.Count > 0;
            // An active default station takes lines no other routing claims, so its presence
            // routes everything.
            if (stations.Any(s => s.IsDefault))
                routesAll = true;

            var stationIds = stations.Select(s => s.Id).ToList();
            if (stationIds.Count > 0)
            {
                var stationRefs = await db.KdsStationRoutings.AsNoTracking()
                    .Where(r => stationIds.Contains(r.StationId))
                    .Select(r => new { r.CategoryId, r.ProductId })
                    .ToListAsync(ct);
                categories.UnionWith(stationRefs.Select(r => r.CategoryId).OfType<Guid>());
                products.UnionWith(stationRefs.Select(r => r.ProductId).OfType<Guid>());
            }
        }

        // The map counts as routed when any source exists, even a branch whose stations have no
        // routings or print targets that add no categories; only a tenant with none of these gets
        // None.
        return categories.Count > 0 || routesAll || hasAnyStation
                || printDocumentRefs.Count > 0
            ? new KitchenRouteMap(true, routesAll, categories, products)
            : KitchenRouteMap.None;
    }

    /// <summary>
    /// Unsent printer-owned line counts per ticket for the pay-outcome resolver.
    /// <paramref name="tickets"/> supplies (ticketId, tenantId, branchId) triples.
    /// </summary>
    public static async Task<Dictionary<Guid, int>> UnsentKitchenLineCountsAsync(
        ITenantDbContext db,
        IReadOnlyCollection<(Guid TicketId, Guid TenantId, Guid BranchId)> tickets,
        CancellationToken ct)
    {
        var counts = new Dictionary<Guid, int>();
        // Empty input returns an empty map without touching the database.
        if (tickets.Count == 0) return counts;

        var ids = tickets.Select(t => t.TicketId).ToList();
        // Only unsent, still-New lines without a timer are counted; the category is read per line
        // through a subquery, so the whole set is fetched in one query.
        var lines = await db.OrderLines.AsNoTracking()
            .Where(l => ids.Contains(l.TicketId) && l.SentAt == null && l.State == "New" && l.TimerId == null)
            .Select(l => new
            {
                l.TicketId,
                l.ProductId,
                CategoryId = db.Products
                    .Where(p => p.Id == l.ProductId)
                    .Select(p => p.CategoryId)
                    .FirstOrDefault()
            })
            .ToListAsync(ct);

        // Tickets sharing a tenant and branch reuse one loaded map, so three tickets in one branch
        // cost one LoadAsync rather than three.
        var cache = new Dictionary<(Guid TenantId, Guid BranchId), KitchenRouteMap>();
        foreach (var (ticketId, tenantId, branchId) in tickets)
        {
            if (!cache.TryGetValue((tenantId, branchId), out var map))
                cache[(tenantId, branchId)] = map = await LoadAsync(db, tenantId, branchId, ct);

            // Every supplied ticket gets an entry, 0 when it has no qualifying lines.
            counts[ticketId] = lines.Count(l => l.TicketId == ticketId && map.Needs(l.ProductId, l.CategoryId));
        }

        return counts;
    }
}
