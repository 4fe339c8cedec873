/*
 * Loads the order lines of an already-scoped ticket query, drops voided, cancelled and gifted
 * lines, optionally keeps one product, and returns them as sales-line records.
 */
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Queries;

internal static class ProductSalesLines
{
    public static async Task<List<ProductSalesLine>> ReadAsync(
        Application.Common.Interfaces.ITenantDbContext db,
        IQueryable<Ticket> soldTickets,
        Guid? productId,
        CancellationToken ct)
    {
        // The inner join keeps only lines whose ticket is in soldTickets and then discards the
        // ticket.
        var lines = db.OrderLines.AsNoTracking()
            .Join(soldTickets, ol => ol.TicketId, t => t.Id, (ol, _) => ol)
            .Where(ol => ol.State != "Voided"
                      && ol.State != "Cancelled"
                      && ol.State != "Gifted");

        // A null productId keeps every product.
        if (productId is { } id)
            lines = lines.Where(ol => ol.ProductId == id);

        return await lines
            .Select(ol => new ProductSalesLine(
                ol.ProductId, ol.ProductNameAr, ol.ProductNameEn,
                ol.Quantity, ol.TotalPrice, ol.UnitCode, ol.TimedMinutes))
            .ToListAsync(ct);
    }
}
