using Alnerio.Application.Backup;
using Alnerio.Application.Catalog.DailyAvailability;
using Alnerio.Application.Catalog.Pricing;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Import;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Printing;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Application.Settings.WorkflowBundles;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.POS;
using Alnerio.Domain.Shifts;
using Alnerio.Infrastructure.Import;
using Alnerio.Infrastructure.Persistence;
using Alnerio.Infrastructure.Sqlite.Backup;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Alnerio.Infrastructure.Sqlite.Persistence.Repositories;
using Alnerio.Infrastructure.Sqlite.Security;
using Alnerio.Infrastructure.Sqlite.Workers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Alnerio.Infrastructure.Sqlite;

/// <summary>
/// SQLite dialect registration: <see cref="SqliteDbContext"/> on <c>SqliteConnection</c>,
/// the SQLite-specific collision detectors, repositories and connection interceptor,
/// and the SQLite KDS background workers.
/// </summary>
public static class DependencyInjection
{
    public static IServiceCollection AddSqliteInfrastructure(this IServiceCollection services, string dbPath)
    {
        // The path is interpolated unescaped, so a path containing ';' would split into extra
        // connection-string keywords.
        var connectionString = SqliteConnectionStrings.For(dbPath);

        // Workbook reader stays process-wide — a thin ClosedXML wrapper.
        services.AddSingleton<IImportWorkbook, ClosedXmlImportWorkbook>();

        // Domain-event interceptor is registered as a CONCRETE scoped service so
        // the DI scope can build it. The DbContext options callback then pulls this
        // concrete instance explicitly rather than going through the IInterceptor[]
        // resolution path.
        services.AddScoped<DomainEventDispatchInterceptor>();
        // Notification push interceptor — added to the context alongside the
        // domain-event interceptor.
        services.TryAddSingleton<NotificationPushInterceptor>();

        // Both the context and its options are scoped, so each scope gets a fresh
        // DomainEventDispatchInterceptor instance resolved from that same scope.
        services.AddDbContext<SqliteDbContext>((sp, options) =>
        {
            // A new SqliteConnectionInterceptor is built for every context, while the notification
            // interceptor is one shared singleton.
            options.UseSqlite(connectionString)
                   .AddInterceptors(
                       new SqliteConnectionInterceptor(),
                       new SqliteRowVersionInterceptor(),
                       sp.GetRequiredService<DomainEventDispatchInterceptor>(),
                       sp.GetRequiredService<NotificationPushInterceptor>());
        }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        // Generic dialect seam: every provider also exposes the abstract
        // ITenantDbContext. Repos and behaviors resolve this, NOT the concrete type —
        // the EF/IRepository path itself has no SQLite coupling. Dialect mechanics that
        // genuinely differ (numbering collision, pragmas) stay on the concrete context.
        // New rows are stamped with the signed-in tenant (the one tenant of this database).
        services.AddScoped<ITenantDbContext>(sp =>
        {
            var db = sp.GetRequiredService<SqliteDbContext>();
            db.CurrentTenantId = sp.GetService<ICurrentTenantService>()?.TenantId ?? Guid.Empty;
            return db;
        });

        // The desktop catalog (users, tenants, memberships, refresh tokens) lives in the same file.
        services.AddDbContext<DesktopCatalogDbContext>(options => options.UseSqlite(connectionString)
            .AddInterceptors(new SqliteConnectionInterceptor()));
        services.AddScoped<ICatalogDbContext>(sp => sp.GetRequiredService<DesktopCatalogDbContext>());
        services.TryAddSingleton<IPasswordHasher, BCryptPasswordHasher>();

        // Every tenant resolves to this one database.
        services.AddSingleton<ITenantConnectionResolver>(new SqliteTenantConnectionResolver(connectionString));
        services.AddSingleton<ITenantDbContextFactory>(sp =>
            new SqliteTenantDbContextFactory(sp.GetRequiredService<NotificationPushInterceptor>()));

        // Domain repositories (concrete adapters injected straight into handlers).
        services.AddScoped<IShiftRepository, SqliteShiftRepository>();
        services.AddScoped<ITicketRepository, SqliteTicketRepository>();
        services.AddScoped<IInventoryItemRepository, SqliteInventoryItemRepository>();

        // Collision detectors are scoped so each one shares the request's SqliteDbContext and sees
        // its uncommitted state.
        services.AddScoped<INumberingCollisionDetector, SqliteNumberingCollisionDetector>();
        services.AddScoped<IRoutingCollisionDetector, SqliteRoutingCollisionDetector>();
        services.AddScoped<IPricingCollisionDetector, SqlitePricingCollisionDetector>();
        services.AddScoped<ITimerCollisionDetector, SqliteTimerCollisionDetector>();
        services.AddScoped<IDailyAvailabilityCollisionDetector, SqliteDailyAvailabilityCollisionDetector>();
        services.AddScoped<Alnerio.Application.Automation.StatusGroups.ITicketStatusCollisionDetector, SqliteTicketStatusCollisionDetector>();
        services.AddScoped<IReceiptIssuanceCollisionDetector, SqliteReceiptIssuanceCollisionDetector>();
        // One fixed capability value for the whole process; this dialect always reports
        // dispatching.
        services.AddSingleton<IReceiptDispatchCapability>(ReceiptDispatchCapability.Dispatching);
        services.AddScoped<IWorkflowBundleCollisionDetector, SqliteWorkflowBundleCollisionDetector>();
        services.AddScoped<IImportWriteFailureClassifier, SqliteImportWriteFailureClassifier>();
        // Singleton, so it must hold no scoped state such as the DbContext.
        services.AddSingleton<IDatabaseBusyDetector, SqliteBusyDetector>();
        services.AddScoped<IReadSnapshot, SqliteReadSnapshot>();

        // Backups of the one database file, replacing the application's no-op defaults
        // (AddSqliteInfrastructure runs after AddApplication).
        services.AddSingleton<IBackupVerifier, SqliteBackupVerifier>();
        services.AddScoped<IBackupService, SqliteBackupService>();

        // Background workers.
        services.AddHostedService<SqliteDailyBackupWorker>();
        services.AddHostedService<SqliteKdsAutoBumpWorker>();
        services.AddHostedService<SqliteKdsCleanupWorker>();
        return services;
    }
}

/// <summary>
/// The SQLite connection string and its BUSY retry budget, single-sourced here.
/// </summary>
public static class SqliteConnectionStrings
{
    /// <summary>
    /// Seconds SQLite waits on a locked database before a command fails as busy; other components
    /// can read this constant to size their own retries.
    /// </summary>
    public const int BusyRetrySeconds = 5;

    /// <summary>
    /// Example: "app.db" gives "Data Source=app.db;Default Timeout=5".
    /// </summary>
    public static string For(string dbPath) =>
        $"Data Source={dbPath};Default Timeout={BusyRetrySeconds}";
}
