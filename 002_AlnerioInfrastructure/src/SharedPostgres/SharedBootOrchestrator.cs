using Alnerio.Domain.SharedDatabase;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// Result of the server's shared-database boot sequence.
///
/// <para><paramref name="Ready"/>: the server may serve tenant requests only when
/// true. Causes of Ready=false: database state not Ready, failed initialization
/// or join, a failure while taking the lease, or <i>another</i> server holding
/// the installation.</para>
///
/// <para><paramref name="Lease"/> is the single-server lease taken at boot, or
/// null when it was not acquired.</para>
/// </summary>
public sealed record SharedBootResult(
    bool Ready,
    SharedInitializationResult Initialization,
    SharedServerLease? Lease,
    Guid InstallationId,
    Guid TenantId)
{
    /// <summary>Database is Ready but another server holds the installation.</summary>
    public bool AnotherServerActive => Initialization.IsReady && Lease is null;
}

/// <summary>
/// Orchestrates the server boot sequence against the shared database:
/// (1) <see cref="SharedPostgresInitializer.SetUpNewAsync"/> /
/// <see cref="SharedPostgresInitializer.JoinExistingAsync"/>,
/// (2) <see cref="SharedServerLeaseService.TryAcquireAsync"/> (single-server
/// reservation). Only when both succeed is the server admitted.
///
/// <para>Transient connectivity / timeout failures are treated as recoverable
/// (maintenance mode with retry) and never as provisioning success.</para>
/// </summary>
public sealed class SharedBootOrchestrator
{
    private readonly SharedPostgresInitializer _initializer;
    private readonly Func<DateTime> _clock;
    private readonly ILogger _logger;

    public SharedBootOrchestrator(SharedPostgresInitializer initializer, Func<DateTime> clock,
        ILogger? logger = null)
    {
        _initializer = initializer;
        _clock = clock;
        _logger = logger ?? NullLogger.Instance;
    }

    public async Task<SharedBootResult> BootAsync(
        SharedInitializationRequest request, SharedSetupIntent intent, CancellationToken ct = default)
    {
        SharedInitializationResult init;
        try
        {
            // Any intent other than NewInstallation joins an existing installation.
            init = intent == SharedSetupIntent.NewInstallation
                ? await _initializer.SetUpNewAsync(request, ct)
                : await _initializer.JoinExistingAsync(request, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Transient connection / timeout / bootstrap failures are treated as
            // recoverable pending failures (NEXUS section 4.6, 6.1, 7.0), never
            // as provisioning success: the server starts in maintenance mode
            // for the operator to retry or repair.
            _logger.LogError(ex, "Shared database boot failed during {Intent}; starting in maintenance mode", intent);
            // Ids are empty because no initialization result exists after a thrown failure.
            return new SharedBootResult(false, SharedInitializationResult.Failed(SharedInitFailureCode.DatabaseUnreachable),
                null, Guid.Empty, Guid.Empty);
        }

        // A non-Ready result skips the lease; its ids are still passed back for the operator.
        if (!init.IsReady)
            return new SharedBootResult(false, init, null, init.InstallationId, init.TenantId);

        try
        {
            // The catalog context is disposed when this block exits, after the lease attempt has
            // finished.
            await using var catalog = BuildCatalog(request.RuntimeConnectionString);
            var repo = new SharedInstallationRepository(catalog);
            var leases = new SharedServerLeaseService(repo);
            // A null lease means another server holds the installation; Ready is then false, which
            // AnotherServerActive reports.
            var lease = await leases.TryAcquireAsync(request.RuntimeConnectionString, request.ServerId, _clock(), ct);
            return new SharedBootResult(lease is not null, init, lease, init.InstallationId, init.TenantId);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Failing to take the single-server lease is recoverable too --
            // maintenance mode with retry, never success (NEXUS section 6.1).
            _logger.LogError(ex, "Shared database boot could not take the server lease; starting in maintenance mode");
            // The init result is replaced by a DatabaseUnreachable failure, so AnotherServerActive
            // stays false for a lease error, while the known ids are kept.
            return new SharedBootResult(false, SharedInitializationResult.Failed(SharedInitFailureCode.DatabaseUnreachable),
                null, init.InstallationId, init.TenantId);
        }
    }

    /// <summary>Binds the shared Npgsql settings for the catalog context with its
    /// explicit migrations-history table name.</summary>
    private static CatalogDbContext BuildCatalog(string connectionString)
    {
        var options = new DbContextOptionsBuilder<CatalogDbContext>();
        // The history table name must be __EFMigrationsHistory_Catalog, the same table the
        // assessment checks for.
        SharedPostgresTls.UseSharedNpgsql(options, connectionString, o =>
            o.MigrationsHistoryTable("__EFMigrationsHistory_Catalog"));
        return new CatalogDbContext(options.Options);
    }
}
