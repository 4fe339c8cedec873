/*
 * Builds tenant DbContext options on the shared runtime connection string through
 * SharedPostgresTls, with a tenant migrations history table and interceptors. It then creates
 * contexts bound to the configured tenant.
 */
using Alnerio.Application.Identity;
using Alnerio.Infrastructure.Identity;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Alnerio.Infrastructure.SharedPostgres;

public sealed class SharedPostgresDbContextConfigurator
{
    private readonly SharedPostgresOptions _options;

    public SharedPostgresDbContextConfigurator(SharedPostgresOptions options) => _options = options;

    public DbContextOptions<TenantDbContext> BuildTenantOptions(
        DomainEventDispatchInterceptor domainEvents,
        NotificationPushInterceptor? notificationPush = null)
    {
        var b = new DbContextOptionsBuilder<TenantDbContext>();
        SharedPostgresTls.UseSharedNpgsql(b, _options.RuntimeConnectionString, npgsql =>
            npgsql.MigrationsHistoryTable("__EFMigrationsHistory_Tenant"));
        // The domain event and canary interceptors are always added. A new canary instance is made
        // on each build.
        b.AddInterceptors(domainEvents, new CanaryValidationInterceptor());
        // The push interceptor is added only when one is passed.
        if (notificationPush is not null)
            b.AddInterceptors(notificationPush);
        return b.Options;
    }

    public TenantDbContext CreateTenantContext(
        DomainEventDispatchInterceptor domainEvents,
        NotificationPushInterceptor? notificationPush = null)
    {
        // Options are rebuilt on every call, so each context gets exactly the interceptors passed
        // for it.
        var ctx = new TenantDbContext(BuildTenantOptions(domainEvents, notificationPush));
        // Guid.Empty means no tenant is configured.
        if (_options.TenantId != Guid.Empty)
        {
            // Declares the expected tenant, which arms the write-time tamper
            // guard, then sets the current tenant. Contexts with no declared
            // tenant are left without either.
            ctx.SetExpectedTenantId(_options.TenantId);
            ctx.CurrentTenantId = _options.TenantId;
        }
        return ctx;
    }
}
