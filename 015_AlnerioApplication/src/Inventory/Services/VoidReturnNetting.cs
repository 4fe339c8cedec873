using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// Works out, for a customer return that is being *voided*, how much of the returned goods each original
/// ticket deduction accounts for. Pieces are matched by serial number, by batch number, or by the origin
/// batch of a restockable put back. Whatever is left of a batch-tracked piece then falls to deductions that
/// issued no serial number.
/// </summary>
public static class VoidReturnNetting
{
    /// <summary>
    /// Returns, per deduction id, the quantity in base units that the processed returns on the ticket matched
    /// against that deduction.
    /// </summary>
    public static async Task<Dictionary<Guid, decimal>> KeptOutAsync(
        ITenantDbContext db, Guid tenantId, Guid ticketId, IReadOnlyList<StockMovement> deductions, CancellationToken ct)
    {
        var kept = new Dictionary<Guid, decimal>();

        // Every return that has been processed against this ticket.
        var returns = await db.CustomerReturns.AsNoTracking()
            .Where(r => r.TicketId == ticketId && r.Status == "Processed")
            .ToListAsync(ct);
        // With nothing to net, the result is an empty map rather than zero entries per deduction.
        if (returns.Count == 0 || deductions.Count == 0) return kept;

        var factors = await ReturnBaseUnits.FactorsAsync(db, returns, ct);
        var deductionIds = deductions.Select(d => d.Id).ToList();

        // Serial numbers issued by the deductions.
        var serialsKeptOut = await db.SerialNumbers.AsNoTracking()
            .Where(s => s.TenantId == tenantId && s.IssuedMovementId != null && deductionIds.Contains(s.IssuedMovementId!.Value))
            .Select(s => new { MovementId = s.IssuedMovementId!.Value, s.SerialNumber })
            .ToListAsync(ct);
        // A deduction that issued several serials is matched by its first serial only.
        var serialOf = serialsKeptOut.GroupBy(s => s.MovementId).ToDictionary(g => g.Key, g => g.First().SerialNumber);

        // Restockable returns without a serial number: their put-back movements reference the return.
        var putBacks = new List<(Guid MovementId, Guid ReturnId, string BatchNumber, decimal Quantity)>();
        // Restockable returns that have a serial are matched by that serial, not through put
        // backs.
        var restockedIds = returns.Where(r => r.IsRestockable && string.IsNullOrWhiteSpace(r.OriginalSerialNumber)).Select(r => r.Id).ToList();
        if (restockedIds.Count > 0)
        {
            var ids = await db.StockMovements.AsNoTracking()
                .Where(m => m.TenantId == tenantId && m.ReferenceType == "CustomerReturn" && m.ReferenceId != null && restockedIds.Contains(m.ReferenceId!.Value))
                .Select(m => new { Id = m.Id, ReturnId = m.ReferenceId!.Value, m.BatchNumber, m.QuantityInBaseUnit })
                .ToListAsync(ct);
            putBacks = ids.Select(m => (m.Id, m.ReturnId, m.BatchNumber, m.QuantityInBaseUnit)).ToList();
        }
        var putBackIds = putBacks.Select(x => x.MovementId).ToList();
        var originOf = new List<(Guid ReceivedMovementId, string BatchNumber, string Origin)>();
        if (putBackIds.Count > 0)
        {
            var batches = await db.BatchStocks.AsNoTracking()
                .Where(b => b.OriginBatchNumber != null && putBackIds.Contains(b.ReceivedMovementId))
                .Select(b => new { b.ReceivedMovementId, b.BatchNumber, Origin = b.OriginBatchNumber })
                .ToListAsync(ct);
            originOf = batches.Select(b => (b.ReceivedMovementId, b.BatchNumber, b.Origin!)).ToList();
        }

        // Turn each return into pieces to match: by serial, by batch, or per put back by its origin batch.
        var retStock = new List<(Guid InventoryItemId, string? SerialNumber, string? BatchNumber, decimal Quantity)>();
        foreach (var r in returns)
        {
            // A return with no factor is taken as already in base units. For example, 2 returned
            // with a factor of 12 gives 24.
            var factor = factors.GetValueOrDefault(r.Id, 1m);
            var quantity = r.QuantityReturned * factor;
            if (!string.IsNullOrWhiteSpace(r.OriginalSerialNumber))
            {
                retStock.Add((r.InventoryItemId, r.OriginalSerialNumber, null, quantity));
            }
            else if (!r.IsRestockable)
            {
                retStock.Add((r.InventoryItemId, null, NullIfBlank(r.OriginalBatchNumber), quantity));
            }
            else
            {
                // A restockable return with no put-back movements adds no pieces. Each put back
                // adds its own quantity, not the return's quantity.
                foreach (var m in putBacks.Where(m => m.ReturnId == r.Id))
                {
                    // The origin batch is used only when the put back's batch is named
                    // RET-{movement id without dashes}. Otherwise the put back's own batch number
                    // is matched.
                    var origin = originOf.Where(o => o.ReceivedMovementId == m.MovementId && o.BatchNumber == $"RET-{m.MovementId:N}").Select(o => o.Origin).FirstOrDefault() ?? m.BatchNumber;
                    retStock.Add((r.InventoryItemId, null, NullIfBlank(origin), m.Quantity));
                }
            }
        }

        // Match each piece to the deductions it was taken from and work out what stayed behind.
        var open = deductions.ToDictionary(d => d.Id, d => Math.Max(0m, -d.QuantityInBaseUnit));
        // Deductions carry negative quantities, so the open amount is what each one took out, and
        // a positive quantity counts as zero. Take caps each match at that open amount, so the
        // total kept for a deduction never exceeds what it deducted. For example, with 5 open and
        // 8 to match, it keeps 5 and leaves 3.
        void Take(StockMovement d, ref decimal quantity)
        {
            var take = Math.Min(open[d.Id], quantity);
            if (take <= 0) return;
            open[d.Id] -= take;
            kept[d.Id] = kept.GetValueOrDefault(d.Id) + take;
            quantity -= take;
        }

        foreach (var group in retStock.GroupBy(p => p.InventoryItemId))
        {
            // Deductions with no batch stock come first, then oldest first; ordering by id keeps
            // ties in a fixed order, so which deduction absorbs a piece stays repeatable.
            var deducted = deductions.Where(d => d.InventoryItemId == group.Key).OrderBy(d => d.BatchStockId.HasValue).ThenBy(d => d.CreatedAt).ThenBy(d => d.Id).ToList();
            // Leftovers from the first pass carry into the fallback pass through this list.
            var remaining = group.Select(p => p.Quantity).ToList();
            var pieces = group.ToList();
            for (var i = 0; i < pieces.Count; i++)
            {
                var quantity = remaining[i];
                foreach (var d in deducted)
                {
                    if (quantity <= 0) break;
                    // A piece with a serial number matches only deductions that issued that
                    // serial. A piece without one matches only by batch, so a piece with no batch
                    // matches nothing in this pass.
                    if (pieces[i].SerialNumber is { } serial ? (serialOf.TryGetValue(d.Id, out var s) && s == serial)
                                                             : (pieces[i].BatchNumber is { } batch && d.BatchNumber == batch))
                    {
                        Take(d, ref quantity);
                    }
                }
                remaining[i] = quantity;
            }
            // What is left of pieces without a serial number goes to deductions that issued no serial number.
            for (var i = 0; i < pieces.Count; i++)
            {
                // Serial pieces get no second pass, so whatever is left of them stays unmatched.
                if (pieces[i].SerialNumber is not null) continue;
                var quantity = remaining[i];
                // The fallback skips every deduction that issued a serial, so those serials are
                // never used up by batch leftovers.
                foreach (var d in deducted.Where(d => !serialOf.ContainsKey(d.Id)))
                {
                    if (quantity <= 0) break;
                    Take(d, ref quantity);
                }
                remaining[i] = quantity;
            }
        }

        return kept;
    }

    /// <summary>
    /// Returns <paramref name="value"/>, or <c>null</c> when it is blank, so a whitespace-only batch number
    /// is treated as unset.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
