/*
 * Lets the EF Core design-time tools build a CatalogDbContext for migrations. The connection
 * string comes from CATALOG_MIGRATION_CONNECTION, or from a fixed local one when that variable is
 * unset. Applied migrations are recorded in a history table kept for the catalog.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Npgsql;

namespace Alnerio.Infrastructure.Persistence.DesignTime;

public class CatalogDbContextDesignFactory : IDesignTimeDbContextFactory<CatalogDbContext>
{
    public CatalogDbContext CreateDbContext(string[] args)
    {
        var connString = Environment.GetEnvironmentVariable("CATALOG_MIGRATION_CONNECTION")
            ?? "Host=localhost;Port=5432;Database=pos_catalog;Username=pos_user;Password=CHANGE_ME";

        var optionsBuilder = new DbContextOptionsBuilder<CatalogDbContext>();
        optionsBuilder.UseNpgsql(connString, opt =>
        {
            opt.MigrationsHistoryTable("__EFMigrationsHistory_Catalog");
        });

        return new CatalogDbContext(optionsBuilder.Options);
    }
}
