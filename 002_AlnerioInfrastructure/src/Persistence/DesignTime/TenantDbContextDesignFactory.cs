/*
 * Lets the EF Core design-time tools build a TenantDbContext for migrations. The connection string
 * comes from TENANT_MIGRATION_CONNECTION, or from a fixed local one when that variable is unset.
 * Applied migrations are recorded in a history table kept for tenants.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql;

namespace Alnerio.Infrastructure.Persistence.DesignTime;

public class TenantDbContextDesignFactory : IDesignTimeDbContextFactory<TenantDbContext>
{
    public TenantDbContext CreateDbContext(string[] args)
    {
        var connString = Environment.GetEnvironmentVariable("TENANT_MIGRATION_CONNECTION")
            ?? "Host=localhost;Port=5432;Database=pos_tenant_dev;Username=pos_user;Password=CHANGE_ME";

        var optionsBuilder = new DbContextOptionsBuilder<TenantDbContext>();
        optionsBuilder.UseNpgsql(connString, opt =>
        {
            opt.MigrationsHistoryTable("__EFMigrationsHistory_Tenant");
        });

        return new TenantDbContext(optionsBuilder.Options);
    }
}
