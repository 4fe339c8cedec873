using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// Pre-migration safety check for the Store-entity migrations.
///
/// The Store entity migration MUST NOT run against a tenant DB that already
/// holds orphan <c>branch_stock</c>/<c>batch_stock</c>/<c>serial_numbers</c>/
/// <c>stock_movements</c> rows, or orphan rows in the other tables listed in
/// <see cref="Probes"/>. A row pointing at a branch that does not exist would
/// violate the new required <c>*_StoreId</c> FK and abort the migration
/// mid-flight.
///
/// This is a pure query the pre-migration runner can invoke BEFORE applying
/// the Store-entity migrations: <see cref="FindOrphansAsync"/> queries the
/// CURRENT schema, so it only probes tables whose creating migration has
/// already been applied.
/// </summary>
public static class StoreMigrationPrecheck
{
    /// <summary>The kill-switch code reported by this check.</summary>
    public const string Code = "MIGRATION_ORPHAN_BRANCH_ROWS";

    /// <summary>
    /// Name suffix of the first Store-entity migration; once a migration with
    /// this suffix is applied, the check no longer runs.
    /// </summary>
    private const string AddStoresSuffix = "_AddStores";

    /// <summary>
    /// CreatedBy holds migration name suffixes; BranchIds projects the branch foreign key of every
    /// row in Table.
    /// </summary>
    private sealed record Probe(
        string Table,
        string[] CreatedBy,
        Func<ITenantDbContext, IQueryable<Guid>> BranchIds);

    /// <summary>
    /// Either initial migration creates the four core stock tables, depending on which schema the
    /// tenant started from.
    /// </summary>
    private static readonly string[] Initial = ["_InitTenant", "_InitialSqliteSchema"];

    /// <summary>
    /// Every table the Store-entity migration touches, with the migrations that
    /// create it.
    /// </summary>
    private static readonly Probe[] Probes =
    [
        new("branch_stock", Initial, db => db.BranchStocks.Select(x => x.BranchId)),
        new("batch_stock", Initial, db => db.BatchStocks.Select(x => x.BranchId)),
        new("serial_numbers", Initial, db => db.SerialNumbers.Select(x => x.BranchId)),
        new("stock_movements", Initial, db => db.StockMovements.Select(x => x.BranchId)),
        new("stock_counts", ["_AddStockCounts"], db => db.StockCounts.Select(x => x.BranchId)),
        new(
            "destruction_log",
            ["_AddPharmacyWorkflowEntities", "_DesktopV1PrinterAndTicketFields"],
            db => db.DestructionLogs.Select(x => x.BranchId)),
        new(
            "purchase_orders",
            ["_AddPurchaseOrders"],
            db => db.PurchaseOrders.Select(x => x.BranchId)),
        new(
            "purchase_invoices",
            ["_AddSupplierAccount"],
            db => db.PurchaseInvoices.Select(x => x.BranchId)),
        new(
            "supplier_returns",
            ["_AddSupplierReturns"],
            db => db.SupplierReturns.Select(x => x.BranchId)),
        new(
            "customer_returns",
            ["_AddCustomerReturns"],
            db => db.CustomerReturns.Select(x => x.BranchId)),
        new(
            "rma_requests",
            ["_AddRmaRequestEntity", "_DesktopV1PrinterAndTicketFields"],
            db => db.RmaRequests.Select(x => x.BranchId)),
    ];

    /// <summary>
    /// Returns the tables whose rows reference a branch that does not exist.
    /// Empty = safe to apply the migration. The check only runs when the tenant
    /// has migration history, has not yet applied AddStores, and AddStores is
    /// pending.
    /// </summary>
    public static async Task<IReadOnlyList<OrphanBranchRows>> FindOrphansAsync(
        ITenantDbContext db,
        CancellationToken ct)
    {
        // Materialized to a list because it is scanned again for each probe.
        var applied = (await db.Database.GetAppliedMigrationsAsync(ct)).ToList();

        // A fresh tenant, or one that already has AddStores, has nothing to check.
        if (applied.Count == 0 || applied.Any(m => m.EndsWith(AddStoresSuffix, StringComparison.Ordinal)))
        {
            return [];
        }

        // Only check when AddStores is about to be applied.
        var pending = await db.Database.GetPendingMigrationsAsync(ct);
        // Applied but not pending, or neither, both yield an empty result, so the caller cannot
        // tell "not applicable" from "no orphans".
        if (!pending.Any(m => m.EndsWith(AddStoresSuffix, StringComparison.Ordinal)))
        {
            return [];
        }

        // Built once and reused as a subquery by each probe; it is not executed on its own.
        var branches = db.Branches.Select(b => b.Id);
        var found = new List<OrphanBranchRows>();

        foreach (var probe in Probes)
        {
            // A probe matches if any of its CreatedBy suffixes appears in the applied history, so
            // a table created by either of two migrations is still checked.
            if (!applied.Any(m => probe.CreatedBy.Any(s => m.EndsWith(s, StringComparison.Ordinal))))
            {
                continue; // table not created yet on this tenant
            }

            // Subquery over the branch ids, so the NOT IN check runs in the database rather than
            // loading branches into memory.
            var orphans = probe.BranchIds(db).Where(id => !branches.Contains(id));
            var count = await orphans.CountAsync(ct);
            // Tables with no orphans are left out, so an empty result means every probed table is
            // clean.
            if (count == 0)
            {
                continue;
            }

            // Count covers every orphan row, while the id list is distinct and capped at twenty;
            // ordering keeps the sample stable between runs.
            var ids = await orphans.Distinct().OrderBy(id => id).Take(20).ToListAsync(ct);
            found.Add(new OrphanBranchRows(probe.Table, count, ids));
        }

        return found;
    }

    /// <summary>JSON-ready details payload for the kill-switch.</summary>
    public static object Details(IReadOnlyList<OrphanBranchRows> orphans) => new
    {
        tables = orphans.ToDictionary(o => o.Table, o => o.Count),
        branch_ids = orphans.SelectMany(o => o.BranchIds).Distinct().ToList(),
    };

    /// <summary>One-line human summary used as the kill-switch reason.</summary>
    public static string Describe(IReadOnlyList<OrphanBranchRows> orphans) =>
        string.Join("; ", orphans.Select(o => $"{o.Table}={o.Count} [{string.Join(", ", o.BranchIds)}]"));
}
