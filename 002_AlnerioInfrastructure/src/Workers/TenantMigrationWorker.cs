/*
 * Runs one migration pass over every tenant database listed in the provisioning catalogue, after a
 * short startup delay. For each tenant it decrypts stored credentials, builds a TenantDbContext on
 * a dedicated history table, refuses to migrate when orphaned branch rows exist, applies pending
 * migrations and then runs a fixed sequence of data upgrade steps on the same context. Most steps
 * go through IsolatedAsync, which logs a failure, clears the change tracker and moves on. Tenants
 * that get past the early steps are queued, and their audit secrets are scrubbed after the loop
 * with fresh contexts.
 */
using Alnerio.Application.Common.Deferred;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Application.Automation;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Entities;
using Alnerio.Application.Identity.Services;
using Alnerio.Application.Inventory;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Settings;
using Alnerio.Application.Settings.WorkflowBundles;
using Alnerio.Application.Printing;
using Alnerio.Application.Printing.Documents;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Application.Shifts;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Infrastructure.MultiTenancy;
using Alnerio.Infrastructure.Persistence;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Workers;

/// <summary>
/// On startup, iterates every registered tenant database and applies any pending
/// EF Core migrations. Tenant migrations run here, per database, with full tenant context.
///
/// Per-database failures are logged but do not prevent other databases from upgrading.
/// </summary>
public sealed class TenantMigrationWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TenantMigrationWorker> _logger;

    public TenantMigrationWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<TenantMigrationWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// There is no outer loop: the pass runs once per host start, and the method then returns.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Let the host finish starting before we hit the database.
        await Task.Delay(TimeSpan.FromSeconds(3), ct);
        _logger.LogInformation("Tenant migration worker starting — checking all tenant databases for pending migrations");

        try
        {
            // One scope serves the whole pass, so every tenant iteration shares these scoped
            // services.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IProvisioningDbContext>();
            var encryption = scope.ServiceProvider.GetRequiredService<ICredentialEncryptionService>();
            var config = scope.ServiceProvider.GetRequiredService<IConfiguration>();
            var ruleCache = scope.ServiceProvider.GetRequiredService<IRuleCache>();
            // GetService instead of GetRequiredService: when no memory cache is registered, null
            // is handed on to SystemRolesUpgrader.
            var featureCache = scope.ServiceProvider.GetService<IMemoryCache>();
            var storeIntegrity = scope.ServiceProvider.GetRequiredService<IStoreIntegrityState>();

            // A missing TenantDatabase section yields default options rather than null.
            var options = config.GetSection("TenantDatabase")
                .Get<TenantDatabaseOptions>() ?? new TenantDatabaseOptions();

            // Read with AsNoTracking because the catalogue rows are only read to build connection
            // strings and are never saved.
            var tenantDbs = await db.TenantDatabases.AsNoTracking().ToListAsync(ct);
            if (tenantDbs.Count == 0)
            {
                _logger.LogInformation("No tenant databases found — nothing to migrate");
                return;
            }

            // These counters feed only the final summary log, where Total is the number of
            // catalogue rows.
            var migrated = 0;
            var upToDate = 0;
            var failed = 0;

            // Scrubbed after the loop, OUTSIDE it: the scrubber uses its own context per tenant.
            var scrubQueue = new List<(TenantDatabase Database, string ConnectionString)>();

            foreach (var td in tenantDbs)
            {
                try
                {
                    // Credentials are decrypted with the key identified by the row's KekId, so
                    // each tenant can use a different key.
                    var (username, password) = encryption.Decrypt(td.EncryptedCredentials, td.KekId);
                    var connStr = $"Host={td.ServerHost};Port={td.ServerPort};Database={td.DatabaseName};" +
                                 $"Username={username};Password={password};" +
                                 $"Maximum Pool Size={options.MaxPoolSizePerTenant};Include Error Detail=true";

                    // A fresh options builder per tenant, because each context is bound to that
                    // tenant's own connection string.
                    var optionsBuilder = new DbContextOptionsBuilder<TenantDbContext>();
                    // Tenant migration history is kept in a table of its own name rather than the
                    // default EF history table.
                    optionsBuilder.UseNpgsql(connStr, o =>
                        o.MigrationsHistoryTable("__EFMigrationsHistory_Tenant"));

                    // Disposed at the end of each iteration, including the early continue for
                    // orphaned rows and the exception path.
                    await using var tenantDb = new TenantDbContext(optionsBuilder.Options);

                    // The pending list is read before MigrateAsync so its count can still be
                    // logged after the migrations have been applied.
                    var pending = await tenantDb.Database.GetPendingMigrationsAsync(ct);
                    var pendingCount = pending.Count();

                    // Orphaned branch rows make a store-ownership migration fail. Check the
                    // physical database and fail this database with a precise diagnostic
                    // before MigrateAsync touches it.
                    var orphanBranchRows = await StoreMigrationPrecheck.FindOrphansAsync(tenantDb, ct);
                    // The precheck runs even when no migrations are pending. With a single orphan
                    // row the tenant counts as failed, and every later step, including the audit
                    // scrub, is skipped for it.
                    if (orphanBranchRows.Count > 0)
                    {
                        failed++;
                        _logger.LogError(
                            "Tenant DB {Database} was not migrated: {Code} {Orphans}",
                            td.DatabaseName,
                            "MIGRATION_ORPHAN_BRANCH_ROWS",
                            StoreMigrationPrecheck.Describe(orphanBranchRows));
                        continue;
                    }

                    if (pendingCount > 0)
                    {
                        // Applies every pending migration in one call; with zero pending the
                        // tenant is counted as up to date instead.
                        await tenantDb.Database.MigrateAsync(ct);
                        migrated++;
                        _logger.LogInformation("Migrated tenant DB {Database} — applied {Count} migration(s)",
                            td.DatabaseName, pendingCount);
                    }
                    else
                    {
                        upToDate++;
                    }

                    // These two upgraders are not wrapped in IsolatedAsync, so an exception from
                    // either skips every later step for this tenant and lands in the per-tenant
                    // catch below.
                    await TicketNumeratorUpgrader.UpgradeAsync(tenantDb, td.TenantId, _logger, ct);

                    await PaymentMethodTenderUpgrader.UpgradeAsync(tenantDb, _logger, ct);
                    // From here on, the steps run in the written order on the one shared context;
                    // a failing step is logged and the next still runs.
                    await IsolatedAsync(tenantDb, td, "Department bootstrap",
                        () => DepartmentBootstrap.RunAsync(tenantDb, td.TenantId, _logger, ct));
                    await IsolatedAsync(tenantDb, td, "Receipt issuance start",
                        () => ReceiptIssuanceBoot.UpgradeAsync(tenantDb, _logger, ct));
                    await IsolatedAsync(tenantDb, td, "System rules upgrade",
                        () => SystemRulesUpgrader.UpgradeAsync(tenantDb, _logger, ct));
                    // Drops this tenant's cached rules right after the rules step, so entries
                    // cached before the upgrade are not reused.
                    ruleCache.Invalidate(td.TenantId);
                    await IsolatedAsync(tenantDb, td, "System roles upgrade",
                        () => SystemRolesUpgrader.UpgradeAsync(tenantDb, _logger, featureCache, ct));
                    await IsolatedAsync(tenantDb, td, "Entity data upgrade",
                        () => EntityDataUpgrader.UpgradeAsync(tenantDb, _logger, ct));
                    await IsolatedAsync(tenantDb, td, "Table type key",
                        () => TableEntityTypeKeyUpgrader.UpgradeAsync(tenantDb, _logger, ct));
                    await IsolatedAsync(tenantDb, td, "Length units upgrade",
                        () => LengthUnitsUpgrader.UpgradeAllAsync(tenantDb, _logger, ct));

                    // Queued only once the earlier unwrapped steps have succeeded; the scrub
                    // itself runs after the loop with a separate context.
                    scrubQueue.Add((td, connStr));

                    // Work interrupted by a process restart is recovered here.
                    await IsolatedAsync(tenantDb, td, "Interrupted workflow recovery",
                        () => scope.ServiceProvider.GetRequiredService<DeferredEventDispatcher>()
                            .RecoverInterruptedAsync(td.TenantId, TimeSpan.FromMinutes(15), ct));
                    await IsolatedAsync(tenantDb, td, "Z-report snapshot upgrade",
                        () => ZReportSnapshotUpgrader.UpgradeAsync(tenantDb, _logger, ct));
                    await IsolatedAsync(tenantDb, td, "Slip routing cleanup",
                        () => SlipRoutingUpgrader.UpgradeAsync(tenantDb, _logger, ct));

                    await IsolatedAsync(tenantDb, td, "Print documents",
                        () => PrintDocumentsBootstrap.UpgradeAsync(tenantDb, _logger, ct));

                    await IsolatedAsync(tenantDb, td, "Status money effects",
                        () => StatusMoneyEffectsUpgrader.UpgradeAsync(tenantDb, _logger, ct));
                    await IsolatedAsync(tenantDb, td, "Rider names",
                        () => RiderNamesUpgrader.UpgradeAsync(tenantDb, _logger, ct));
                    // Invalidated a second time because steps after the first invalidation also
                    // run against rule data.
                    ruleCache.Invalidate(td.TenantId);

                    await IsolatedAsync(tenantDb, td, "Store integrity",
                        () => StoreUpgrader.UpgradeAsync(tenantDb, td.TenantId, storeIntegrity, _logger, ct));

                    await IsolatedAsync(tenantDb, td, "Entity link types",
                        () => EntityLinkTypeUpgrader.UpgradeAsync(tenantDb, td.TenantId, _logger, ct));
                }
                catch (Exception ex)
                {
                    // Catches anything that escapes the iteration, so the remaining tenants are
                    // still processed.
                    failed++;
                    _logger.LogError(ex, "Failed to migrate tenant DB {Database}", td.DatabaseName);
                }
            }

            _logger.LogInformation(
                "Tenant migration complete: {Migrated} migrated, {UpToDate} up-to-date, {Failed} failed (out of {Total})",
                migrated, upToDate, failed, tenantDbs.Count);

            // Reached only when the loop finishes without an exception escaping to the outer
            // catch.
            await ScrubAuditSecretsAsync(
                scope.ServiceProvider.GetRequiredService<ITenantDbContextFactory>(), scrubQueue, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown — fine.
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Tenant migration worker failed");
        }
    }

    /// <summary>
    /// Runs one upgrade step. A failure clears the shared DbContext's change tracker, which is
    /// re-used by every following step, and is logged; the next step still runs.
    /// </summary>
    private async Task IsolatedAsync(
        TenantDbContext db, TenantDatabase td, string name, Func<Task> upgrade)
    {
        try
        {
            await upgrade();
        }
        // Cancellation propagates.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // EF saves every tracked change on the next SaveChanges, so clearing here keeps
            // half-made edits from a failed step out of later steps' saves.
            db.ChangeTracker.Clear();
            _logger.LogWarning(
                ex,
                "{Upgrade} failed for tenant DB {Database}; continuing with the next repair",
                name, td.DatabaseName);
        }
    }

    /// <summary>
    /// One bad tenant database must not stop the other databases from being scrubbed.
    /// </summary>
    private async Task ScrubAuditSecretsAsync(
        ITenantDbContextFactory factory,
        List<(TenantDatabase Database, string ConnectionString)> tenants,
        CancellationToken ct)
    {
        // Tenants are scrubbed one at a time, each with its own context built from the stored
        // connection string.
        foreach (var (td, connectionString) in tenants)
        {
            try
            {
                await using var tenantDb = factory.Create(connectionString);
                await AuditSecretScrubber.RunAsync(tenantDb, _logger, ct: ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded by the filter and leaves the loop, so the remaining
                // tenants are not scrubbed in that run.
                _logger.LogWarning(ex,
                    "Audit secret scrub failed for tenant DB {Database}; it resumes at the next start",
                    td.DatabaseName);
            }
        }
    }
}
