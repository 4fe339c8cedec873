using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Pricing;

/// <summary>
/// Serializes concurrent edits by taking a row lock inside the caller's transaction; the lock only
/// lasts while that transaction is open.
/// </summary>
public static class PricingLocks
{
    public static async Task<bool> LockPriceListAsync(
        ITenantDbContext db,
        Guid priceListId,
        CancellationToken ct)
    {
        // Row-level lock: uses a no-op UPDATE so the database locks the row
        // EF Core's ExecuteUpdateAsync sets name to itself (no-op) with implicit row lock
        var affected = await db.PriceLists
            .Where(l => l.Id == priceListId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(l => l.NameAr, l => l.NameAr), ct);
        // Zero rows means no price list with that id exists, so false means nothing was locked.
        return affected > 0;
    }

    public static async Task<bool> LockMenuAsync(
        ITenantDbContext db,
        Guid menuId,
        CancellationToken ct)
    {
        var affected = await db.Menus
            .Where(m => m.Id == menuId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(m => m.NameAr, m => m.NameAr), ct);
        // Returns false when no menu row matches the id.
        return affected > 0;
    }
}
