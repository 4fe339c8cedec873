using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// Upgrades the stock rows that older code left without a store, at boot, for
/// every tenant.
///
/// What it repairs: a row whose Store is Empty and whose branch's main store
/// (the store whose id is the branch's id) exists. The row is given that store
/// by a plain SET, never an INSERT.
///
/// What it leaves alone, and reports instead:
///
/// - rows naming a store that no longer exists: dressing them would hide the
///   fact that a branch's stock points at nothing;
/// - rows naming a store of a DIFFERENT branch: rewriting their branch would
///   move a balance between branches, and nobody asked for that. Support
///   decides which side is right.
///
/// The repair and its single audit line commit together. If damaged rows
/// remain afterwards, a sample is logged and audited and the tenant is marked
/// Failed; otherwise it is marked Healthy.
/// </summary>
public static class StoreUpgrader
{
    /// <summary>The audit action recorded when rows without a store are repaired.</summary>
    public const string RepairedAction = "StoreIdRepaired";

    /// <summary>
    /// The audit action recorded when damaged rows are found at boot and the
    /// tenant is marked <see cref="IStoreIntegrityState"/>'s Failed state.
    /// </summary>
    public const string FailedAction = "StoreIntegrityFailed";

    /// <summary>
    /// How many damaged pairs and row ids to sample per table. Enough to confirm a finding in the startup log without bloating an audit entry.
    /// </summary>
    public const int SampleSize = 20;

    /// <summary>
    /// A sample of the damaged rows one check found: how many there are, the first (store id, branch id) pairs and
    /// the first row ids.
    /// </summary>
    public sealed record DamageSample(
        int Count,
        IReadOnlyList<DamagePair> Pairs,
        IReadOnlyList<Guid> RowIds);

    /// <summary>
    /// One (stored store id, stored branch id) pair and how many of the checked rows carry it.
    /// </summary>
    public sealed record DamagePair(Guid StoreId, Guid BranchId, int Rows);

    /// <summary>
    /// Upgrades every tenant listed in TenantMetadata, skipping the empty
    /// tenant id.
    /// </summary>
    public static async Task UpgradeAsync(ITenantDbContext db, IStoreIntegrityState state, ILogger logger, CancellationToken ct = default)
    {
        // Distinct keeps a tenant listed in several metadata rows from being upgraded more than
        // once.
        var tenants = await db.TenantMetadata.AsNoTracking()
                              .Select(m => m.TenantId)
                              .Distinct()
                              .ToListAsync(ct);

        // Tenants are processed one at a time, and an exception for one tenant stops the loop for
        // the tenants after it.
        foreach (var tenantId in tenants.Where(t => t != Guid.Empty))
        {
            await UpgradeAsync(db, tenantId, state, logger, ct);
        }
    }

    /// <summary>
    /// Upgrades one tenant's rows without a store, then counts the rows whose
    /// store does not exist or names another branch, and records the tenant
    /// as Failed or Healthy accordingly.
    /// </summary>
    public static async Task UpgradeAsync(ITenantDbContext db, Guid tenantId, IStoreIntegrityState state, ILogger logger, CancellationToken ct = default)
    {
        // Marked Unverified for the whole check and repair.
        state.Set(tenantId, StoreIntegrity.Unverified);

        // This query is only composed here and is embedded as a subquery in each repair and check.
        // It is not loaded into memory.
        var stores = db.Stores.AsNoTracking();

        // The repair and its audit line commit together.
        var tx = await db.Database.BeginTransactionAsync(ct);
        // If any step throws before the commit, disposing the transaction rolls back the repairs
        // and the audit line, the exception propagates, and the tenant stays Unverified.
        try
        {
            var repaired = new Dictionary<string, int>();
            // Setting StoreId to BranchId is the repair because a branch's main store has the
            // branch's id. The stores.Any check makes sure that store exists, so no row is pointed
            // at a store that is missing. ExecuteUpdateAsync runs as one UPDATE in the database
            // and skips the change tracker.
            repaired["branch_stock"] = await db.BranchStocks
                .Where(x => x.TenantId == tenantId
                    && x.StoreId == Guid.Empty
                    && stores.Any(s => s.Id == x.BranchId))
                .ExecuteUpdateAsync(x => x.SetProperty(p => p.StoreId, p => p.BranchId), ct);
            repaired["batch_stock"] = await db.BatchStocks
                .Where(x => x.TenantId == tenantId
                    && x.StoreId == Guid.Empty
                    && stores.Any(s => s.Id == x.BranchId))
                .ExecuteUpdateAsync(x => x.SetProperty(p => p.StoreId, p => p.BranchId), ct);
            repaired["serial_numbers"] = await db.SerialNumbers
                .Where(x => x.TenantId == tenantId
                    && x.StoreId == Guid.Empty
                    && stores.Any(s => s.Id == x.BranchId))
                .ExecuteUpdateAsync(x => x.SetProperty(p => p.StoreId, p => p.BranchId), ct);
            repaired["stock_movements"] = await db.StockMovements
                .Where(x => x.TenantId == tenantId
                    && x.StoreId == Guid.Empty
                    && stores.Any(s => s.Id == x.BranchId))
                .ExecuteUpdateAsync(x => x.SetProperty(p => p.StoreId, p => p.BranchId), ct);

            // The audit line is written only when at least one row changed. It is saved inside the
            // transaction so it commits or rolls back with the repair.
            if (repaired.Values.Sum() > 0)
            {
                db.AuditLog.Add(AuditLogEntry.Create(
                    Guid.Empty, RepairedAction, JsonSerializer.Serialize(NonZero(repaired)), tenantId: tenantId));
                await db.SaveChangesAsync(ct);
            }

            await tx.CommitAsync(ct);

            // The warning is logged only after the commit, so it never reports a repair that was
            // rolled back.
            if (repaired.Values.Sum() > 0)
                logger.LogWarning(
                    "Stores: repaired rows with no store to their branch's main store for tenant {TenantId}: {Tables}",
                    tenantId, Describe(repaired));
        }
        finally
        {
            // Released before the checks below, which read outside the transaction.
            if (tx is not null)
            {
                // Disposing here ends the transaction before the checks, so the counts read the
                // committed state.
                await tx.DisposeAsync();
            }
        }

        // Every read is scoped to the tenant.
        var branchRows = db.BranchStocks.AsNoTracking()
            .Where(x => x.TenantId == tenantId)
            .Select(r => new DamagedRow { Id = r.Id, StoreId = r.StoreId, BranchId = r.BranchId });
        var batchRows = db.BatchStocks.AsNoTracking()
            .Where(x => x.TenantId == tenantId)
            .Select(r => new DamagedRow { Id = r.Id, StoreId = r.StoreId, BranchId = r.BranchId });
        var serialRows = db.SerialNumbers.AsNoTracking()
            .Where(x => x.TenantId == tenantId)
            .Select(r => new DamagedRow { Id = r.Id, StoreId = r.StoreId, BranchId = r.BranchId });
        var movementRows = db.StockMovements.AsNoTracking()
            .Where(x => x.TenantId == tenantId)
            .Select(r => new DamagedRow { Id = r.Id, StoreId = r.StoreId, BranchId = r.BranchId });

        // Orphan and mismatch queries cover separate cases. An orphan's store does not exist at
        // all, while a mismatch's store exists but belongs to a different branch.
        var damagedRows = new Dictionary<string, IQueryable<DamagedRow>>
        {
            ["branch_stock.orphan"] = Orphans(branchRows, stores),
            ["batch_stock.orphan"] = Orphans(batchRows, stores),
            ["serial_numbers.orphan"] = Orphans(serialRows, stores),
            ["stock_movements.orphan"] = Orphans(movementRows, stores),
            ["branch_stock.mismatch"] = Mismatches(branchRows, stores),
            ["batch_stock.mismatch"] = Mismatches(batchRows, stores),
            ["serial_numbers.mismatch"] = Mismatches(serialRows, stores),
            ["stock_movements.mismatch"] = Mismatches(movementRows, stores),
        };

        // Eight queries, counted one at a time.
        var counts = new Dictionary<string, int>();

        // The counts run one after another because a single DbContext does not allow concurrent
        // operations.
        foreach (var (name, rows) in damagedRows)
        {
            counts[name] = await rows.CountAsync(ct);
        }

        if (counts.Values.Sum() > 0)
        {
            // Only the queries that found something are sampled.
            var sample = new Dictionary<string, DamageSample>();
            // Each sample reuses the same query that produced its count, so it is drawn under the
            // same conditions.
            foreach (var (name, rows) in damagedRows.Where(p => counts[p.Key] > 0))
            {
                sample[name] = await SampleAsync(rows, counts[name], ct);
            }

            // The web defaults write the keys camelCase, so Tables and Sample appear as "tables"
            // and "sample".
            var support = JsonSerializer.Serialize(
                new
                {
                    Tables = NonZero(counts),
                    Sample = sample,
                },
                SampleJson);

            logger.LogError(
                "Stores: rows name a store that does not exist or belongs to another branch for tenant {TenantId}: {Tables}. " +
                "Selling is refused until support repairs them, and then the server must be RESTARTED: the check runs only at boot " +
                "(docs/operations/store-integrity-recovery.md). Sample (store, branch) pairs and row ids: {Sample}",
                tenantId, Describe(counts), support);

            // The outcome is recorded on its own, after the transaction has ended.
            db.AuditLog.Add(AuditLogEntry.Create(Guid.Empty, FailedAction, support, tenantId: tenantId));
            // This save runs outside the transaction, so the failure audit is kept even though
            // nothing is repaired here.
            await db.SaveChangesAsync(ct);

            // Failed is set only after the audit line is saved. If that save throws, the tenant
            // stays Unverified.
            state.Set(tenantId, StoreIntegrity.Failed);
        }
        else
        {
            // Healthy means all eight counts were zero after the repair.
            state.Set(tenantId, StoreIntegrity.Healthy);
        }
    }

    /// <summary>
    /// Web defaults (camelCase) for the sample written to the log and the audit line.
    /// </summary>
    private static readonly JsonSerializerOptions SampleJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A row from one of the four stock tables, projected to the columns the
    /// checks compare, so the same checks apply to all four.
    /// </summary>
    private sealed class DamagedRow
    {
        /// <summary>
        /// Init-only properties let EF Core translate the object initializer in the projections
        /// into SQL columns.
        /// </summary>
        public Guid Id { get; init; }
        public Guid StoreId { get; init; }
        public Guid BranchId { get; init; }
    }

    /// <summary>Rows whose store does not exist.</summary>
    private static IQueryable<DamagedRow> Orphans(IQueryable<DamagedRow> rows, IQueryable<Store> stores) =>
        rows.Where(r => !stores.Any(s => s.Id == r.StoreId));

    /// <summary>Rows whose store belongs to another branch.</summary>
    private static IQueryable<DamagedRow> Mismatches(IQueryable<DamagedRow> rows, IQueryable<Store> stores) =>
        rows.Where(r => stores.Any(s => s.Id == r.StoreId && s.BranchId != r.BranchId));

    /// <summary>
    /// The first (store, branch) pairs with their row counts and the first row
    /// ids of the rows a check found, over the same query that counted them.
    /// </summary>
    private static async Task<DamageSample> SampleAsync(IQueryable<DamagedRow> rows, int count, CancellationToken ct)
    {
        // Ordering by store and then branch makes the sample repeatable between boots. Take limits
        // the number of groups, not rows. For example, three rows on store A in branch B give
        // DamagePair(A, B, 3), which is one of the 20 pairs.
        var pairs = await rows
            .GroupBy(r => new { r.StoreId, r.BranchId })
            .OrderBy(g => g.Key.StoreId)
            .ThenBy(g => g.Key.BranchId)
            .Select(g => new DamagePair(g.Key.StoreId, g.Key.BranchId, g.Count()))
            .Take(SampleSize)
            .ToListAsync(ct);

        // Row ids are listed in ascending order and capped at SampleSize, whatever the count is.
        // With 57 damaged rows, 20 ids are listed and Count stays 57.
        var rowIds = await rows.OrderBy(r => r.Id).Select(r => r.Id).Take(SampleSize).ToListAsync(ct);

        return new DamageSample(count, pairs, rowIds);
    }

    /// <summary>
    /// Zero entries are dropped so the audit text names only the affected tables. For example,
    /// {branch_stock: 3, batch_stock: 0} becomes {branch_stock: 3}.
    /// </summary>
    private static Dictionary<string, int> NonZero(Dictionary<string, int> counts) =>
        counts.Where(c => c.Value > 0).ToDictionary(c => c.Key, c => c.Value);

    /// <summary>
    /// Counts of zero are left out. {branch_stock: 3, serial_numbers: 1} becomes "branch_stock=3,
    /// serial_numbers=1".
    /// </summary>
    private static string Describe(Dictionary<string, int> counts) =>
        string.Join(", ", counts.Where(c => c.Value > 0).Select(c => $"{c.Key}={c.Value}"));
}
