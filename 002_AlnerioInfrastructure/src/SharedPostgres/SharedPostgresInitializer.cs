using System.Security.Cryptography;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.SharedDatabase;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// First-start setup, joining and upgrading of the shared database. Each operation either
/// leaves the shared database ready or returns a classified reason why it is not.
/// </summary>
public sealed class SharedPostgresInitializer
{
    private readonly SharedTenantSeeder _seeder;
    private readonly SharedDatabaseCompatibilityService _compatibility;
    private readonly Func<DateTime> _clock;
    private readonly ILogger _logger;

    public SharedPostgresInitializer(
        SharedTenantSeeder seeder,
        SharedDatabaseCompatibilityService compatibility,
        Func<DateTime> clock,
        ILogger? logger = null)
    {
        _seeder = seeder;
        _compatibility = compatibility;
        _clock = clock;
        _logger = logger ?? NullLogger.Instance;
    }

    /// <summary>
    /// Runs setup under the installation lock. A database that is already ready is only
    /// validated; an unready one resumes as recovery.
    /// </summary>
    public async Task<SharedInitializationResult> SetUpNewAsync(
        SharedInitializationRequest request,
        CancellationToken ct = default)
    {
        // Hold a real PostgreSQL lock for the whole operation, so two processes — not just
        // two tasks — serialize here.
        await using var gate = await PostgresAdvisoryLock.TryAcquireAsync(
            request.MigratorConnectionString, 5422706996263405908L, ct);

        // A null gate means another process holds the lock. The caller gets an in-progress result
        // instead of waiting.
        if (gate is null)
            return SharedInitializationResult.InProgress();

        await using var catalog = BuildCatalog(request.MigratorConnectionString);

        // Create the schema first, so the manifest can be read and written.
        await catalog.Database.MigrateAsync(ct);
        var repository = new SharedInstallationRepository(catalog);
        var manifest = await repository.GetAsync(ct);

        // A ready manifest is only checked here. It is never reseeded or marked again.
        if (manifest is not null && manifest.InitializationState == SharedInitializationState.Ready)
            return await CheckReadyManifestAsync(manifest, request.MigratorConnectionString, ct);

        // The manifest is written before seeding, so a crash in the middle of seeding leaves
        // an unready manifest and the next start resumes as recovery.
        var now = _clock();
        Guid installationId;
        Guid tenantId;

        if (manifest is null)
        {
            installationId = Guid.NewGuid();
            tenantId = Guid.NewGuid();
            // The manifest is created with schema version 25.12 and no third component, the same
            // values set when setup completes.
            manifest = SharedInstallationManifest.Create(installationId, tenantId, 25, 12, null, now);
            manifest.BeginInitialization(request.ServerId, now);
            await repository.AddAsync(manifest, ct);
        }
        else
        {
            installationId = manifest.InstallationId;
            tenantId = manifest.TenantId;
            manifest.BeginRecovery(request.ServerId, now);
        }

        // The initializing or recovering state must be saved before seeding starts, or a crash
        // would leave no trace to resume from.
        await repository.SaveAsync(ct);

        // These ids are derived rather than random, so a resumed run after a crash reuses the ids
        // written by the interrupted seeding.
        var ownerId = Derive(installationId, "owner");
        var branchId = Derive(installationId, "branch");

        await using (var tenant = BuildTenant(request.MigratorConnectionString))
        {
            await tenant.Database.MigrateAsync(ct);
            await _seeder.SeedFirstRunShellAsync(catalog, tenant, tenantId, ownerId, branchId, request.BusinessName, now, ct);
        }

        // The shared database holds exactly one tenant. Zero or several are treated as a failure.
        if (await catalog.Tenants.CountAsync(ct) != 1)
            return await FailAsync(repository, manifest, SharedInitFailureCode.MultipleTenants, ct);

        await using (var tenant = BuildTenant(request.MigratorConnectionString))
        {
            // The tenant database must name the same tenant as the manifest. A mismatch means the
            // two databases belong to different installations.
            var metadata = await tenant.TenantMetadata.FirstOrDefaultAsync(ct);
            if (metadata is null || metadata.TenantId != tenantId)
                return await FailAsync(repository, manifest, SharedInitFailureCode.TenantPairingMismatch, ct);
        }

        // The schema version is set before the manifest is marked ready, and both are persisted by
        // the single save that follows.
        manifest.SetSchemaVersion(25, 12, null, _clock());
        manifest.MarkReady(_clock());
        await repository.SaveAsync(ct);
        return SharedInitializationResult.Ready(installationId, tenantId);
    }

    /// <summary>
    /// Joins an installation that another server has already set up. It neither migrates
    /// nor seeds, and refuses to treat an unready manifest as initialized.
    /// </summary>
    public async Task<SharedInitializationResult> JoinExistingAsync(
        SharedInitializationRequest request,
        CancellationToken ct = default)
    {
        await using var catalog = BuildCatalog(request.RuntimeConnectionString);

        var repository = new SharedInstallationRepository(catalog);
        SharedInstallationManifest? manifest;

        try
        {
            manifest = await repository.GetAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Shared database join could not read the installation manifest");
            return SharedInitializationResult.NotInitialized(SharedInitializationState.Uninitialized);
        }

        if (manifest is null)
            return SharedInitializationResult.NotInitialized(SharedInitializationState.Uninitialized);

        if (manifest.InitializationState != SharedInitializationState.Ready)
            return SharedInitializationResult.NotInitialized(manifest.InitializationState);

        // Compatibility and pending migrations are checked with the migrator connection, while the
        // manifest and tenant reads use the runtime connection.
        var checkResult = await CheckReadyManifestAsync(manifest, request.MigratorConnectionString, ct);
        // Any outcome other than already initialized, such as upgrade or migration required, is
        // passed back before the tenant checks run.
        if (checkResult.Outcome != SharedInitializationOutcome.AlreadyInitialized)
            return checkResult;

        if (await catalog.Tenants.CountAsync(ct) != 1)
            return SharedInitializationResult.Failed(SharedInitFailureCode.MultipleTenants);

        await using (var tenant = BuildTenant(request.RuntimeConnectionString))
        {
            var metadata = await tenant.TenantMetadata.FirstOrDefaultAsync(ct);
            if (metadata is null || metadata.TenantId != manifest.TenantId)
                return SharedInitializationResult.Failed(SharedInitFailureCode.TenantPairingMismatch);
        }

        return SharedInitializationResult.Ready(manifest.InstallationId, manifest.TenantId);
    }

    /// <summary>
    /// A ready database needing pending migrations is an upgrade candidate; a ready database
    /// with the expected shape is unchanged; the compatibility check decides the rest.
    /// </summary>
    private async Task<SharedInitializationResult> CheckReadyManifestAsync(
        SharedInstallationManifest manifest,
        string connectionString,
        CancellationToken ct)
    {
        var result = CheckReadyManifest(manifest);
        // Pending migrations are only looked for when the manifest already claims the current
        // schema version. Otherwise the compatibility result stands on its own.
        if (result.Outcome == SharedInitializationOutcome.AlreadyInitialized &&
            manifest.SchemaVersion == 25)
        {
            try
            {
                if (await HasPendingMigrationsAsync(connectionString, ct))
                    return SharedInitializationResult.MigrationRequired();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Could not tell; never upgrade on doubt.
                return result;
            }
        }

        return result;
    }

    private SharedInitializationResult CheckReadyManifest(SharedInstallationManifest manifest)
        => _compatibility.CheckManifest(manifest) switch
        {
            SharedCompatibility.MigrationRequired => SharedInitializationResult.MigrationRequired(),
            SharedCompatibility.ServerUpgradeRequired => SharedInitializationResult.UpgradeRequired(),
            _ => SharedInitializationResult.AlreadyInitialized(manifest.InstallationId, manifest.TenantId),
        };

    /// <summary>
    /// Runs the controlled upgrade under the installation lock and a server lease: migrates
    /// both databases to head, then marks the manifest upgraded. Failure is recorded rather
    /// than silently leaving a half-migrated deployment looking normal.
    /// </summary>
    public async Task<SharedInitializationResult> UpgradeExistingAsync(
        SharedInitializationRequest request,
        CancellationToken ct = default)
    {
        await using var gate = await PostgresAdvisoryLock.TryAcquireAsync(
            request.MigratorConnectionString, 5422706996263405908L, ct);

        if (gate is null)
            return SharedInitializationResult.InProgress();

        await using var catalog = BuildCatalog(request.MigratorConnectionString);
        var repository = new SharedInstallationRepository(catalog);
        SharedInstallationManifest? manifest;

        try
        {
            manifest = await repository.GetAsync(ct);
        }
        catch
        {
            // Any read failure is reported as not started, including cancellation, because this
            // catch has no filter.
            return SharedInitializationResult.NotInitialized(SharedInitializationState.Uninitialized);
        }

        if (manifest is null)
            return SharedInitializationResult.NotInitialized(SharedInitializationState.Uninitialized);

        // An upgrade runs only from a ready installation.
        if (manifest.InitializationState != SharedInitializationState.Ready)
            return SharedInitializationResult.NotInitialized(manifest.InitializationState);

        var check = CheckReadyManifest(manifest);
        // The pending check short-circuits, so the database is queried only when the manifest
        // alone says the installation is current at schema version 25.
        var pending = check.Outcome == SharedInitializationOutcome.AlreadyInitialized &&
            manifest.SchemaVersion == 25 &&
            await HasPendingMigrationsAsync(request.MigratorConnectionString, ct);

        // Anything other than a migration requirement or pending migrations is returned unchanged,
        // and in those cases nothing is migrated.
        if (check.Outcome != SharedInitializationOutcome.MigrationRequired && !pending)
            return check;

        var leases = new SharedServerLeaseService(repository);
        // The advisory lock serializes processes on this lock key. The lease additionally records
        // which server owns the upgrade through the manifest repository.
        var lease = await leases.TryAcquireAsync(request.MigratorConnectionString, request.ServerId, _clock(), ct);
        if (lease is null)
            return SharedInitializationResult.Failed(SharedInitFailureCode.AnotherServerActive);

        try
        {
            // Migrations are two independent chains in two history tables and no
            // transaction spans them, so a failure in the second can leave the first
            // applied. Say which chain failed and where it stopped.
            var stage = "catalog";
            try
            {
                await catalog.Database.MigrateAsync(ct);
                // The stage is advanced before the tenant chain starts, so a failure after this
                // point is attributed to the tenant migrations even if the catalog chain finished.
                stage = "tenant";
                await using (var tenant = BuildTenant(request.MigratorConnectionString))
                    await tenant.Database.MigrateAsync(ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // This runs without the caller's token, because the upgrade has already failed and
                // the position is still worth logging. Its own five-second limit bounds the wait.
                var position = await MigrationPositionAsync(stage, request.MigratorConnectionString);
                if (position is { } reached)
                {
                    _logger.LogError(ex,
                        "Shared PostgreSQL upgrade failed in the {Context} migrations at {Migration} ({Applied} of {Total} applied)",
                        stage,
                        reached.FirstPending,
                        reached.Applied,
                        reached.Total);
                }
                else
                {
                    _logger.LogError(ex,
                        "Shared PostgreSQL upgrade failed in the {Context} migrations; where it stopped could not be read",
                        stage);
                }

                // Recording the failure on the manifest keeps a half-migrated database from
                // looking like a normal ready installation to the next server that joins.
                manifest.RecordUpgradeFailure(SharedInitFailureCode.MigrationFailed, _clock());
                await repository.SaveAsync(ct);
                return SharedInitializationResult.Failed(SharedInitFailureCode.MigrationFailed);
            }

            manifest.MarkUpgraded(25, 12, null, _clock());
            await repository.SaveAsync(ct);
            return SharedInitializationResult.Ready(manifest.InstallationId, manifest.TenantId);
        }
        finally
        {
            // The lease is released on every path, including cancellation and the recorded
            // failure, so another server can attempt the upgrade later.
            await leases.ReleaseAsync(lease, _clock(), ct);
        }
    }

    /// <summary>
    /// Checks whether either database has migrations left to apply.
    /// </summary>
    public async Task<bool> HasPendingMigrationsAsync(string migratorConnectionString, CancellationToken ct = default)
    {
        await using var catalog = BuildCatalog(migratorConnectionString);
        // The catalog is checked first. When it has pending migrations, no tenant context is
        // built.
        if ((await catalog.Database.GetPendingMigrationsAsync(ct)).Any())
            return true;

        await using var tenant = BuildTenant(migratorConnectionString);
        return (await tenant.Database.GetPendingMigrationsAsync(ct)).Any();
    }

    private async Task<SharedInitializationResult> FailAsync(
        SharedInstallationRepository repository,
        SharedInstallationManifest manifest,
        SharedInitFailureCode code,
        CancellationToken ct)
    {
        manifest.RecordFailure(code, _clock());
        await repository.SaveAsync(ct);
        return SharedInitializationResult.Failed(code);
    }

    private static CatalogDbContext BuildCatalog(string connectionString)
    {
        var builder = new DbContextOptionsBuilder<CatalogDbContext>();
        // Each context keeps its own history table, so the catalog and tenant migration chains are
        // tracked independently in the same database.
        builder.UseSharedNpgsql(connectionString, o => o.MigrationsHistoryTable("__EFMigrationsHistory_Catalog"));
        return new CatalogDbContext(builder.Options);
    }

    /// <summary>
    /// Where one of the two migration chains stands after a failed upgrade, or nothing if
    /// that could not be read within five seconds.
    /// </summary>
    private static async Task<MigrationPosition?> MigrationPositionAsync(string stage, string connectionString)
    {
        try
        {
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await using DbContext db = stage == "catalog"
                ? BuildCatalog(connectionString)
                : BuildTenant(connectionString);

            var migrations = db.Database.GetMigrations().ToList();
            var applied = (await db.Database.GetAppliedMigrationsAsync(cancel.Token)).ToList();
            // Only the first unapplied migration is reported. If every migration is applied, a
            // placeholder label is logged instead of null.
            var pending = migrations.Except(applied).FirstOrDefault() ?? "(none pending)";
            return new MigrationPosition(pending, applied.Count, migrations.Count);
        }
        catch
        {
            return null;
        }
    }

    private readonly record struct MigrationPosition(string FirstPending, int Applied, int Total);

    private static TenantDbContext BuildTenant(string connectionString)
    {
        var builder = new DbContextOptionsBuilder<TenantDbContext>();
        builder.UseSharedNpgsql(connectionString, o => o.MigrationsHistoryTable("__EFMigrationsHistory_Tenant"));
        return new TenantDbContext(builder.Options);
    }

    /// <summary>A stable identifier derived from the installation id and a label.</summary>
    private static Guid Derive(Guid seed, string label)
    {
        var input = seed.ToByteArray().Concat(System.Text.Encoding.UTF8.GetBytes(label)).ToArray();
        var hash = SHA1.HashData(input);

        // The hash has 20 bytes and a Guid takes 16, so the first 16 are used. The same
        // installation id and label always give the same Guid, which is why a recovery run seeds
        // the same owner and branch ids as the first attempt.
        return new Guid(hash[..16]);
    }
}
