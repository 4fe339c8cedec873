/*
 * Maps each batch-tracked line of a ticket to the lots to print. It reads products and the
 * ticket's sale stock movements in two untracked queries, builds a lot list per inventory item,
 * then picks movement lots or the line's own batch for each line.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Printing.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Services;

/// <summary>
/// Resolves the batch lot(s) sold on a ticket for printing. A line item that is the only one for its
/// inventory item gets the lots its sale movements still show as deducted. Otherwise the line's own
/// batch is used.
/// </summary>
public static class ReceiptLots
{
    /// <summary>
    /// Shared empty result, returned when no line carries a batch number.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, IReadOnlyList<TicketItemBatchData>> None =
        new Dictionary<Guid, IReadOnlyList<TicketItemBatchData>>();

    public static async Task<IReadOnlyDictionary<Guid, IReadOnlyList<TicketItemBatchData>>> LoadAsync(
        ITenantDbContext db, Ticket ticket, CancellationToken ct)
    {
        // Lines with a null or empty batch number are dropped here and so get no entry in the
        // result.
        var batchLines = ticket.OrderLines.Where(l => !string.IsNullOrEmpty(l.BatchNumber)).ToList();
        if (batchLines.Count == 0) return None;

        var productIds = batchLines.Select(l => l.ProductId).Distinct().ToList();

        // The inventory item id may be null, and products missing from this query also read as
        // null below.
        var itemByProduct = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.InventoryItemId })
            .ToDictionaryAsync(p => p.Id, p => p.InventoryItemId, ct);

        var ticketId = ticket.Id;
        var movements = await db.StockMovements.AsNoTracking()
            .Where(m => m.ReferenceType == "Ticket" && m.ReferenceId == ticketId
                        && m.BatchNumber != null
                        && (m.Type == "SaleDeduction" || m.Type == "SaleReversal"))
            .Select(m => new { m.InventoryItemId, m.BatchNumber, m.ExpiryDate, m.QuantityInBaseUnit, m.CreatedAt, m.Type })
            .ToListAsync(ct);

        // Per item, each lot's deductions and reversals are summed, and only lots still net
        // negative are kept. For example, -3 then +3 sums to 0 and is dropped, while -3 then +1
        // stays. Kept lots are ordered by their first deduction, and expiry is the first non-null
        // one found.
        var movementLotsByItem = movements
            .GroupBy(m => m.InventoryItemId)
            .ToDictionary(
                item => item.Key,
                item => item.GroupBy(m => m.BatchNumber!)
                    .Where(lot => lot.Sum(m => m.QuantityInBaseUnit) < 0)
                    .OrderBy(lot => lot.Where(m => m.Type == "SaleDeduction").Min(m => m.CreatedAt))
                    .Select(lot => new TicketItemBatchData
                    {
                        BatchNumber = lot.Key,
                        ExpiryDate  = lot.Select(m => m.ExpiryDate).FirstOrDefault(e => e != null)
                    })
                    .ToList());

        var result = new Dictionary<Guid, IReadOnlyList<TicketItemBatchData>>();
        foreach (var line in batchLines)
        {
            var itemId = itemByProduct.GetValueOrDefault(line.ProductId);

            // Movements are grouped only by item, so they are used only when exactly one batch
            // line maps to that item. Otherwise, or with an unknown item or no remaining lot, the
            // line's own batch is printed.
            if (itemId is not null
                && batchLines.Count(l => itemByProduct.GetValueOrDefault(l.ProductId) == itemId) == 1
                && movementLotsByItem.TryGetValue(itemId.Value, out var movementLots)
                && movementLots.Count > 0)
            {
                result[line.Id] = movementLots;
            }
            else
            {
                result[line.Id] = new[]
                {
                    new TicketItemBatchData { BatchNumber = line.BatchNumber, ExpiryDate = line.BatchExpiryDate }
                };
            }
        }

        return result;
    }
}
