using System.Reflection;
using Alnerio.Application.Backup;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Database;
using Alnerio.Application.Import;
using Alnerio.Domain.SharedDatabase;
using Alnerio.Infrastructure.Import;
using Alnerio.Infrastructure.Persistence;
using Alnerio.Infrastructure.Persistence.Repositories;
using Alnerio.Infrastructure.SharedPostgres;
using Alnerio.Infrastructure.SharedPostgres.Backup;
using Alnerio.Infrastructure.Sqlite.DatabaseConfig;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Alnerio.Infrastructure.Sqlite.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Alnerio.Api.Desktop;

/// <summary>
/// The desktop install on the committed shared PostgreSQL database: its connection, the boot
/// (join the installation, or set it up when the database holds none yet, then the single-server
/// lease), and what the server registers for it. Anything short of a ready boot, and a committed
/// configuration that cannot be read, runs the server in maintenance with its reason.
/// </summary>
public sealed class SharedDesktopDatabase
{
    private const string CatalogHistory = "__EFMigrationsHistory_Catalog";

    private SharedDesktopDatabase(SharedPostgresOptions options, SharedRuntimeState state, Guid serverId, SharedBootResult? boot)
    {
        Options = options;
        State = state;
        ServerId = serverId;
        Boot = boot;
    }

    public SharedPostgresOptions Options { get; }
    public SharedRuntimeState State { get; }

    /// <summary>This install's id in the committed configuration: the server id of its lease.</summary>
    public Guid ServerId { get; }

    /// <summary>Null when the configuration could not be read, so nothing was booted.</summary>
    public SharedBootResult? Boot { get; }

    public static async Task<SharedDesktopDatabase> BootAsync(
        DesktopDatabaseSelection selection, WindowsDatabaseConfigStore store, ILoggerFactory loggers, CancellationToken ct = default)
    {
        var log = loggers.CreateLogger<SharedDesktopDatabase>();
        var payload = selection.IsMaintenance ? null : store.TryReadPayload();
        if (payload is null)
        {
            log.LogWarning("Shared database configuration unusable ({Reason}); starting in maintenance mode", selection.Reason);
            return new SharedDesktopDatabase(new SharedPostgresOptions { RuntimeConnectionString = "" },
                new SharedRuntimeState { IsInMaintenance = true, Reason = selection.Reason.ToString() }, Guid.Empty, null);
        }

        var connection = SharedConnectionStrings.From(payload.Database);
        var options = new SharedPostgresOptions
        {
            RuntimeConnectionString = connection.Runtime,
            MigratorConnectionString = payload.Database.HasMigratorCredentials ? connection.Migrator : null,
        };
        var orchestrator = new SharedBootOrchestrator(Initializer(loggers), () => DateTime.UtcNow,
            loggers.CreateLogger<SharedBootOrchestrator>());
        var request = new SharedInitializationRequest
        {
            MigratorConnectionString = connection.Migrator,
            RuntimeConnectionString = connection.Runtime,
            ServerId = payload.InstallationId,
        };

        // A database that holds no installation yet is set up; any other joins as it is.
        var boot = await orchestrator.BootAsync(request, SharedSetupIntent.JoinExisting, ct);
        if (boot.Initialization is { Outcome: SharedInitializationOutcome.NotInitialized, InitializationState: SharedInitializationState.Uninitialized })
            boot = await orchestrator.BootAsync(request, SharedSetupIntent.NewInstallation, ct);

        options.TenantId = boot.TenantId;
        var state = new SharedRuntimeState
        {
            IsInMaintenance = !boot.Ready,
            Reason = boot.Ready ? null
                : boot.AnotherServerActive ? nameof(SharedBootResult.AnotherServerActive)
                : boot.Initialization.Outcome == SharedInitializationOutcome.Failed ? boot.Initialization.FailureCode.ToString()
                : boot.Initialization.Outcome.ToString(),
            TenantId = boot.TenantId,
            InstallationId = boot.InstallationId,
        };
        if (boot.Ready)
            log.LogInformation("Shared database ready: installation {Installation}, tenant {Tenant}", boot.InstallationId, boot.TenantId);
        else
            log.LogWarning("Shared database not ready ({Reason}); starting in maintenance mode", state.Reason);
        return new SharedDesktopDatabase(options, state, payload.InstallationId, boot);
    }

    /// <summary>The shared-mode services, in place of the local SQLite ones.</summary>
    public void Register(IServiceCollection services, IConfiguration config, string backupDir)
    {
        var runtime = Options.RuntimeConnectionString;
        services.AddSingleton(Options);
        services.AddSingleton(State);
        services.AddSingleton<IDesktopMaintenanceState>(State);

        // The tenant context on the runtime login, armed with the installation's tenant.
        services.AddScoped<DomainEventDispatchInterceptor>();
        services.TryAddSingleton<NotificationPushInterceptor>();
        services.AddSingleton<SharedPostgresDbContextConfigurator>();
        services.AddScoped(sp => sp.GetRequiredService<SharedPostgresDbContextConfigurator>().CreateTenantContext(
            sp.GetRequiredService<DomainEventDispatchInterceptor>(), sp.GetRequiredService<NotificationPushInterceptor>()));
        services.AddScoped<ITenantDbContext>(sp => sp.GetRequiredService<TenantDbContext>());

        // The catalog (users, tenants, memberships, refresh tokens, manifest) lives in the same database.
        services.AddDbContext<CatalogDbContext>(o => o.UseSharedNpgsql(runtime, n => n.MigrationsHistoryTable(CatalogHistory)));
        services.AddScoped<ICatalogDbContext>(sp => sp.GetRequiredService<CatalogDbContext>());
        services.AddScoped<IProvisioningDbContext>(sp => sp.GetRequiredService<CatalogDbContext>());
        services.TryAddSingleton<IPasswordHasher, BCryptPasswordHasher>();

        // Every tenant resolves to this one database.
        services.AddSingleton<ITenantConnectionResolver>(new SqliteTenantConnectionResolver(runtime));
        services.AddSingleton<ITenantDbContextFactory>(sp => new TenantDbContextFactory(sp.GetRequiredService<NotificationPushInterceptor>()));

        AddPostgresDialect(services);

        // Backups are pg_dump sets under the backup folder; the upgrade takes one first.
        var appVersion = typeof(SharedDesktopDatabase).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
        services.AddSingleton<IPgBackupTool, PgDumpBackupTool>(_ => new PgDumpBackupTool());
        services.AddScoped<IBackupService>(sp => new SharedPgBackupService(Options, State, sp.GetRequiredService<IPgBackupTool>(),
            backupDir, config.GetValue("Backup:RetentionDays", 30), appVersion, () => DateTime.UtcNow,
            sp.GetRequiredService<ILogger<SharedPgBackupService>>()));
        services.AddSingleton(sp => new SharedUpgradeService(Initializer(sp.GetRequiredService<ILoggerFactory>()), Options, State,
            sp.GetRequiredService<IPgBackupTool>(), backupDir, ServerId, () => DateTime.UtcNow,
            sp.GetRequiredService<ILogger<SharedUpgradeService>>()));
        services.AddHostedService<SharedDailyBackupWorker>();
    }

    /// <summary>The PostgreSQL repositories, collision detectors and read snapshot (shared and hosted modes).</summary>
    public static void AddPostgresDialect(IServiceCollection services)
    {
        services.AddSingleton<IImportWorkbook, ClosedXmlImportWorkbook>();
        services.AddScoped<Alnerio.Domain.Shifts.IShiftRepository, ShiftRepository>();
        services.AddScoped<Alnerio.Domain.POS.ITicketRepository, TicketRepository>();
        services.AddScoped<Alnerio.Domain.Inventory.IInventoryItemRepository, InventoryItemRepository>();
        services.AddScoped<Alnerio.Application.POS.Services.INumberingCollisionDetector, NpgsqlNumberingCollisionDetector>();
        services.AddScoped<Alnerio.Application.Printing.IRoutingCollisionDetector, NpgsqlRoutingCollisionDetector>();
        services.AddScoped<Alnerio.Application.Catalog.Pricing.IPricingCollisionDetector, NpgsqlPricingCollisionDetector>();
        services.AddScoped<Alnerio.Application.POS.Services.ITimerCollisionDetector, NpgsqlTimerCollisionDetector>();
        services.AddScoped<Alnerio.Application.Catalog.DailyAvailability.IDailyAvailabilityCollisionDetector, NpgsqlDailyAvailabilityCollisionDetector>();
        services.AddScoped<Alnerio.Application.Automation.StatusGroups.ITicketStatusCollisionDetector, NpgsqlTicketStatusCollisionDetector>();
        services.AddScoped<Alnerio.Application.Printing.Issuance.IReceiptIssuanceCollisionDetector, NpgsqlReceiptIssuanceCollisionDetector>();
        services.AddScoped<Alnerio.Application.Settings.WorkflowBundles.IWorkflowBundleCollisionDetector, NpgsqlWorkflowBundleCollisionDetector>();
        services.AddScoped<IImportWriteFailureClassifier, NpgsqlImportWriteFailureClassifier>();
        services.AddScoped<IReadSnapshot, NpgsqlReadSnapshot>();
    }

    /// <summary>Lets go of the single-server lease, so another install can take the database.</summary>
    public async Task ReleaseLeaseAsync()
    {
        if (Boot?.Lease is not { } lease) return;
        var options = new DbContextOptionsBuilder<CatalogDbContext>();
        options.UseSharedNpgsql(Options.RuntimeConnectionString, n => n.MigrationsHistoryTable(CatalogHistory));
        await using var catalog = new CatalogDbContext(options.Options);
        await new SharedServerLeaseService(new SharedInstallationRepository(catalog)).ReleaseAsync(lease, DateTime.UtcNow);
    }

    private static SharedPostgresInitializer Initializer(ILoggerFactory loggers) =>
        new(new SharedTenantSeeder(), new SharedDatabaseCompatibilityService(), () => DateTime.UtcNow,
            loggers.CreateLogger<SharedPostgresInitializer>());
}
