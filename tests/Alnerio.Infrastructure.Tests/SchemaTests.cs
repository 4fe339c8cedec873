using Alnerio.Infrastructure.Persistence;
using Alnerio.Infrastructure.SharedPostgres;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Alnerio.Infrastructure.Tests;

[Collection("postgres")]
public sealed class SchemaTests(PostgresFixture pg)
{
    [Fact]
    public async Task Migrating_a_fresh_database_creates_every_table_of_both_models()
    {
        var cs = pg.CreateDatabase();
        // The two contexts as the shared setup builds them: one database, two history tables.
        var catalogOptions = new DbContextOptionsBuilder<CatalogDbContext>();
        catalogOptions.UseSharedNpgsql(cs, o => o.MigrationsHistoryTable("__EFMigrationsHistory_Catalog"));
        var tenantOptions = new DbContextOptionsBuilder<TenantDbContext>();
        tenantOptions.UseSharedNpgsql(cs, o => o.MigrationsHistoryTable("__EFMigrationsHistory_Tenant"));
        await using var catalog = new CatalogDbContext(catalogOptions.Options);
        await using var tenant = new TenantDbContext(tenantOptions.Options);

        await catalog.Database.MigrateAsync();
        await tenant.Database.MigrateAsync();

        var tables = new List<string>();
        await using (var connection = new NpgsqlConnection(cs))
        {
            await connection.OpenAsync();
            await using var cmd = new NpgsqlCommand(
                "SELECT table_name FROM information_schema.tables WHERE table_schema = 'public'", connection);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) tables.Add(reader.GetString(0));
        }

        foreach (DbContext db in new DbContext[] { catalog, tenant })
        {
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            var expected = db.Model.GetEntityTypes().Select(e => e.GetTableName()).OfType<string>().Distinct();
            Assert.Empty(expected.Except(tables));
        }
        Assert.False(catalog.Database.HasPendingModelChanges());
        Assert.Contains("__EFMigrationsHistory_Catalog", tables);
        Assert.Contains("__EFMigrationsHistory_Tenant", tables);

        // Rows round-trip through the created schema, xmin concurrency tokens included.
        var tenantId = Guid.NewGuid();
        tenant.TenantMetadata.Add(Alnerio.Domain.Identity.Entities.TenantMetadata.Create(tenantId, "Shop"));
        await tenant.SaveChangesAsync();
        Assert.Equal(tenantId, (await tenant.TenantMetadata.AsNoTracking().SingleAsync()).TenantId);
    }
}
