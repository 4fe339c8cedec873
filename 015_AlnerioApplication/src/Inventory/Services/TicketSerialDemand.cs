using Alnerio.Application.Common.Interfaces;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// The demand-side bridge. Folds a ticket's serial-tracked order lines into per-unit serial draws, one per line.
/// The (OrderLineId, InventoryItemId, SerialNumber) tuples feed the ticket-close claim.
/// </summary>
public static class TicketSerialDemand
{
    /// <summary>One sold unit drawn against a specific serial-held item, attributed to the order line that sold it.</summary>
    public sealed record SerialDraw(Guid OrderLineId, Guid InventoryItemId, string SerialNumber);

    /// <summary>
    /// For each live line on the ticket that carries a serial, resolve its item and keep it when the item is serial-tracked.
    /// Lines without a serial string are skipped.
    /// </summary>
    public static async Task<List<SerialDraw>> LoadAsync(ITenantDbContext db,
        Guid tenantId, Guid ticketId, CancellationToken ct)
    {
        // Voided and cancelled lines never claim a unit, and null or empty serials are filtered in
        // the query so later code can rely on a non-empty serial.
        var lines = await db.OrderLines.AsNoTracking()
            .Where(o => o.TicketId == ticketId && o.State != "Voided" && o.State != "Cancelled"
                        && o.SerialNumber != null && o.SerialNumber != "")
            .Select(o => new { o.Id, o.ProductId, o.Quantity, o.SerialNumber })
            .ToListAsync(ct);

        // Returning early skips the item resolution round trip when nothing qualifies.
        if (lines.Count == 0) return new List<SerialDraw>();

        // Keep each serial aligned with the line it was entered on.
        var serialByLine = lines.ToDictionary(l => l.Id, l => l.SerialNumber!);
        var resolved = await TicketItemDraws.ResolveAsync(db, tenantId,
            lines.Select(l => new TicketItemDraws.LineRef(l.Id, l.ProductId, l.Quantity)).ToList(),
            NullLogger.Instance, ct);

        // Only lines whose resolved item tracks by serial yield a draw; a serial typed on a line
        // for an untracked item is dropped, not an error. The lookup by line id always succeeds
        // because every resolved line came from the same query.
        return resolved
            .Where(d => d.Item.TrackingMode == "Serial")
            .Select(d => new SerialDraw(d.OrderLineId, d.Item.Id, serialByLine[d.OrderLineId]))
            .ToList();
    }
}
