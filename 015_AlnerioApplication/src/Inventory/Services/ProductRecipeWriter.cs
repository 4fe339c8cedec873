using Alnerio.Application.Common.Diagnostics;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Import;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// Writes a product's recipe (bill of materials). A recipe line is a plain insert with no
/// guard of its own, so two concurrent sessions adding the same product lines could
/// both commit a duplicate: the <c>(product, item)</c> unique index was the only
/// thing standing between this and a second row per item, and it is a constraint,
/// not an optimistic token.
///
/// <para>
/// <see cref="LockAsync"/> closes that window on Postgres by holding a transaction-scoped
/// advisory lock on the product for the rest of the transaction the caller opened.
/// A writer of a recipe calls this before it reads the recipe it is about to change, so a
/// second writer of the same product waits here instead of inserting against a recipe
/// that could be about to change.
/// </para>
///
/// <para>
/// The lock key is the first 8 bytes of the product id, reinterpreted rather than hashed.
/// Two distinct products can in principle share a key; that only makes one writer wait
/// on the other. On a provider other than Postgres (the EF Core SQLite test provider) the
/// lock is a no-op - those tests run single-threaded, so there is nothing to contend
/// with - and the unique index is still the floor.
/// </para>
/// </summary>
public static class ProductRecipeWriter
{
    private const string PostgresProvider = "Npgsql.EntityFrameworkCore.PostgreSQL";

    /// <summary>
    /// Takes a transaction-scoped Postgres advisory lock on <paramref name="productId"/>,
    /// held until the ambient database transaction ends. A no-op on any provider but
    /// Postgres. Throws when there is no ambient transaction - the lock exists only
    /// to serialize two <em>transactions</em>, so outside one it would have nothing to
    /// hold the lock beyond one statement.
    /// </summary>
    public static async Task LockAsync(ITenantDbContext db, Guid productId, CancellationToken ct)
    {
        // Checked on every provider, so SQLite tests also need an explicit transaction even though
        // no lock is taken there.
        if (db.Database.CurrentTransaction is null)
        {
            // The lock belongs to a transaction, since the lock exists to serialize
            // those. A caller that lets the connection's implicit transaction end after
            // each statement has nothing for this to hold a lock beyond, so it errors.
            throw new InvalidOperationException(
                "ProductRecipeWriter needs the caller's transaction.");
        }

        if (db.Database.ProviderName == PostgresProvider)
        {
            // Takes bytes 0-7 of the Guid's byte array as a little-endian or big-endian long per
            // the platform, so the key is stable only within one architecture; any two processes
            // locking the same product must compute it the same way.
            long key = BitConverter.ToInt64(productId.ToByteArray(), 0);
            // The id travels as a parameter, not interpolated text; pg_advisory_xact_lock blocks
            // until the other holder's transaction commits or rolls back.
            await db.Database.ExecuteSqlRawAsync(
                "SELECT pg_advisory_xact_lock({0})", [key], ct);
        }
    }

    private static async Task EnsureProductTakesRecipeAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid productId,
        IReadOnlyList<Line> lines,
        CancellationToken ct)
    {
        // A timed product configures its service but troubles no stock —
        // the board decrements the timer and touches no inventory. A recipe line on one
        // is a shape no service completes, so the save is refused before any line lands.
        // InventoryItemId + SoldBy + TimedBlockMinutes in one projection: no whole-aggregate
        // hydration and no follow-up existence query.
        var productHydration = await db.Products.AsNoTracking()
            .Where(p => p.Id == productId
                   && p.TenantId == tenantId)
            .Select(p => new
            {
                p.InventoryItemId,
                p.SoldBy,
                p.TimedBlockMinutes,
            })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Product), productId);
        // Checked before the direct link, so a timed product that is also linked reports
        // TIMED_PRODUCT_INVALID.
        if (productHydration.TimedBlockMinutes > 0)
        {
            throw new DomainException(
                "TIMED_PRODUCT_INVALID",
                "A timed product draws no stock — it has no recipe.")
            {
                Details = new { field = "recipe" },
            };
        }
        Guid? linkedItem = productHydration.InventoryItemId;
        if (linkedItem.HasValue)
        {
            throw new DomainException(
                "RECIPE_AND_DIRECT_CONFLICT",
                "Cannot use recipe when product has a direct inventory link. "
                + "Unlink first.");
        }

        // A measured product ("By length" / "By weight"), too. Sold-by-length/weight
        // presumes many FUNGIBLE units to draw from — a serial is ONE PHYSICAL UNIT, and
        // deducting a serial item's "quantity" has no defined meaning (nothing to
        // move). So a MEASURED product on a SERIAL recipe item is unsellable by
        // construction. Refused up front, before a single line lands.
        if (productHydration.SoldBy != ProductSoldBy.Unit)
        {
            // Distinct keeps the IN list short when the request repeats an item.
            List<Guid> itemIds = lines.Select(l => l.InventoryItemId).Distinct().ToList();
            bool anySerial = await db.InventoryItems
                .AsNoTracking()
                .AnyAsync(
                    i => itemIds.Contains(i.Id) && i.TrackingMode == "Serial",
                    ct);
            if (anySerial)
            {
                throw new DomainException(
                    "SOLD_BY_SERIAL_CONFLICT",
                    "A product sold by weight or length cannot use a serial-tracked item: "
                    + "a serial is one physical unit.");
            }
        }
    }

    /// <summary>
    /// Keeps every lock-race exit a clean conflict: a concurrent writer win is a
    /// 409, never a 400 "invalid configuration" - the database refuses the second
    /// writer and the fix is to simply retry. The wrapped write is the loser's own
    /// check-then-write, so the throw propagates and nothing is saved.
    ///
    /// <para>
    /// Off Postgres the write runs unguarded: <see cref="LockAsync" /> is a no-op there
    /// because the test provider is single-threaded, so there is no race to lose.
    /// </para>
    /// </summary>
    public static async Task GuardLockRaceAsync(
        ITenantDbContext db,
        IImportWriteFailureClassifier failures,
        Func<Task> write)
    {
        // The comparison is against the exact provider assembly name; any other Postgres provider
        // name would silently skip the conflict translation.
        if (db.Database.ProviderName != PostgresProvider)
        {
            await write();
            return;
        }

        Func<Exception, bool> lostRace = ex =>
            failures.Classify(ex) == ImportWriteFailure.LostRace;

        // A lost race is expected: the person's change is refused cleanly.
        using var _ = ExpectedDatabaseFailure.Expect(lostRace);

        try
        {
            await write();
        }
        catch (Exception ex) when (lostRace(ex))
        {
            // Clears every tracked entity, not only recipe rows, so the context can be reused
            // after the conflict without replaying the loser's pending changes.
            db.ChangeTracker.Clear();
            throw new ConflictException(
                "CONCURRENCY_CONFLICT",
                "Another save reached this record at the same moment. Nothing was saved; save again.");
        }
    }

    /// <summary>
    /// Replaces all recipe lines for a product: takes the advisory lock, refuses a product
    /// that cannot take a recipe, deletes lines whose <c>InventoryItemId</c> is absent from
    /// <paramref name="lines"/>, updates the kept ones, inserts the new ones and saves.
    /// </summary>
    public static async Task ReplaceAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid productId,
        IReadOnlyList<Line> lines,
        CancellationToken ct)
    {
        // Holds a transaction-scoped advisory lock in the caller's database transaction;
        // the lock is released when that transaction ends.
        await LockAsync(db, productId, ct);

        // An empty request skips the product checks entirely: clearing a recipe is allowed even on
        // a timed or directly linked product, and the product's existence is not verified.
        if (lines.Count > 0)
        {
            await EnsureProductTakesRecipeAsync(db, tenantId, productId, lines, ct);
        }

        // Queried AFTER the lock is taken, never before: with the lock held,
        // whichever writer runs next sees a recipe the other has already
        // committed, so the existing-row-or-insert below leaves one row per
        // item, never a duplicate.
        var existing = await db.ProductRecipes
            .Where(r => r.ProductId == productId && r.TenantId == tenantId)
            .ToListAsync(ct);

        // ToDictionary throws ArgumentException when two requested lines share an InventoryItemId,
        // so a duplicate item in the request fails before anything is deleted or saved.
        var requested = lines.ToDictionary(l => l.InventoryItemId);
        // Grouping keeps one row per item even if the table already holds duplicates; every other
        // row for that item falls into droppedIds and is deleted, so the save converges on one row
        // per item.
        var keptIds = existing
            .Where(r => requested.ContainsKey(r.InventoryItemId))
            .GroupBy(r => r.InventoryItemId)
            .Select(g => g.First().Id)
            .ToHashSet();

        // Delete before any insert: replacing a line's item (remove one, add another)
        // is legitimate, and the unique (product, item) index has no opinion on order
        // within one SaveChanges.
        List<Guid> droppedIds = existing
            .Where(r => !keptIds.Contains(r.Id))
            .Select(r => r.Id)
            .ToList();

        if (droppedIds.Count > 0)
        {
            // Untrack the dropped rows FIRST: ExecuteDeleteAsync bypasses the change
            // tracker, so a row still tracked here would be written again by the
            // SaveChangesAsync below after the database has already deleted it.
            foreach (var row in existing.Where(r => droppedIds.Contains(r.Id)))
            {
                // Only dropped rows are detached; kept rows stay tracked so the quantity and UoM
                // assignments below are picked up by SaveChangesAsync.
                db.Entry(row).State = EntityState.Detached;
            }

            // Runs immediately inside the caller's transaction, ahead of SaveChangesAsync, so the
            // unique index sees the deletes before any insert.
            await db.ProductRecipes
                .Where(r => droppedIds.Contains(r.Id))
                .ExecuteDeleteAsync(ct);
        }

        var existingByItem = existing
            .Where(r => keptIds.Contains(r.Id))
            .ToDictionary(r => r.InventoryItemId);

        foreach (var line in lines)
        {
            if (existingByItem.TryGetValue(line.InventoryItemId, out ProductRecipe? row))
            {
                // Kept rows are updated in place, keeping their Id, rather than deleted and
                // reinserted.
                row.Quantity = line.Quantity;
                row.UomId = line.UomId;
            }
            else
            {
                db.ProductRecipes.Add(new ProductRecipe
                {
                    Id = Guid.NewGuid(),
                    TenantId = tenantId,
                    ProductId = productId,
                    InventoryItemId = line.InventoryItemId,
                    Quantity = line.Quantity,
                    UomId = line.UomId,
                });
            }
        }

        // Updates and inserts go in one round of SaveChangesAsync; a unique-index violation here
        // surfaces to the caller and, wrapped in GuardLockRaceAsync, becomes a ConflictException.
        await db.SaveChangesAsync(ct);
    }

    public sealed record Line(Guid InventoryItemId, decimal Quantity, Guid UomId);
}
