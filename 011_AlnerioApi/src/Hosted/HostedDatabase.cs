using Alnerio.Api.Desktop;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Infrastructure.Identity;
using Alnerio.Infrastructure.MultiTenancy;
using Alnerio.Infrastructure.Persistence;
using Alnerio.Infrastructure.Services;
using Alnerio.Infrastructure.Sqlite.Security;
using Alnerio.Infrastructure.Workers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Alnerio.Api.Hosted;

/// <summary>
/// The hosted multi-tenant mode, chosen by a <c>ConnectionStrings:Catalog</c> setting: the catalog
/// database (users, tenants, memberships, provisioning jobs, tenant database entries), one PostgreSQL
/// database per shop made by the provisioning worker with the <c>TenantDatabase:*</c> settings, and
/// each request's tenant context on the database TenantMiddleware resolved for its tenant.
/// </summary>
public static class HostedDatabase
{
    private const string CatalogHistory = "__EFMigrationsHistory_Catalog";
    private const string TenantHistory = "__EFMigrationsHistory_Tenant";

    public static bool IsConfigured(IConfiguration config) => !string.IsNullOrWhiteSpace(config.GetConnectionString("Catalog"));

    public static void Register(IServiceCollection services, IConfiguration config)
    {
        services.Configure<TenantDatabaseOptions>(config.GetSection(TenantDatabaseOptions.SectionName));
        services.AddDbContext<CatalogDbContext>(o => o.UseNpgsql(config.GetConnectionString("Catalog"),
            n => n.MigrationsHistoryTable(CatalogHistory)));
        services.AddScoped<ICatalogDbContext>(sp => sp.GetRequiredService<CatalogDbContext>());
        services.AddScoped<IProvisioningDbContext>(sp => sp.GetRequiredService<CatalogDbContext>());
        services.TryAddSingleton<IPasswordHasher, BCryptPasswordHasher>();
        services.AddSingleton<ICredentialEncryptionService, CredentialEncryptionService>();
        services.AddScoped<TenantDatabaseProvisioner>();

        // The request's tenant context: the database TenantMiddleware resolved, armed with its tenant.
        // A background scope that set its tenant gets that tenant's database; one with none has no
        // tenant context to resolve.
        services.AddSingleton<ITenantConnectionResolver, TenantConnectionResolver>();
        services.AddScoped<DomainEventDispatchInterceptor>();
        services.TryAddSingleton<NotificationPushInterceptor>();
        services.AddSingleton<ITenantDbContextFactory>(sp => new TenantDbContextFactory(sp.GetRequiredService<NotificationPushInterceptor>()));
        services.AddScoped(sp =>
        {
            var resolver = sp.GetRequiredService<ITenantConnectionResolver>();
            var tenantId = sp.GetRequiredService<ICurrentTenantService>().TenantId;
            var connection = resolver.GetCurrentConnectionString() ?? (tenantId == Guid.Empty
                ? throw new InvalidOperationException("No tenant context for this request")
                : resolver.ResolveAsync(tenantId).GetAwaiter().GetResult());
            var options = new DbContextOptionsBuilder<TenantDbContext>()
                .UseNpgsql(connection, n => n.MigrationsHistoryTable(TenantHistory))
                .AddInterceptors(sp.GetRequiredService<DomainEventDispatchInterceptor>(), new CanaryValidationInterceptor(),
                    sp.GetRequiredService<NotificationPushInterceptor>());
            var db = new TenantDbContext(options.Options);
            db.SetExpectedTenantId(tenantId);
            db.CurrentTenantId = tenantId;
            return db;
        });
        services.AddScoped<ITenantDbContext>(sp => sp.GetRequiredService<TenantDbContext>());
        SharedDesktopDatabase.AddPostgresDialect(services);

        // Provisioning, migration, and the per-tenant alert, retention and KDS workers.
        services.AddHostedService<TenantProvisioningWorker>();
        services.AddHostedService<TenantMigrationWorker>();
        services.AddHostedService<LowStockAlertWorker>();
        services.AddHostedService<ExpiryAlertWorker>();
        services.AddHostedService<KdsAutoBumpWorker>();
        services.AddHostedService<KdsCleanupWorker>();
    }
}
