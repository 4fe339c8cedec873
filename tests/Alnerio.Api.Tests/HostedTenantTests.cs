/*
 * Starts the real server in hosted multi-tenant mode against the shared PostgreSQL fixture,
 * registers a shop, and polls until its database is provisioned. It then signs in as that shop's
 * owner and creates a category. Finally it reads the shop's own database directly, which proves
 * the row landed there and not in the catalog.
 */
using Alnerio.Infrastructure.Tests;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Npgsql;

namespace Alnerio.Api.Tests;

/// <summary>
/// The hosted multi-tenant mode as a hosted server runs it: the real Program with a catalog database
/// (ConnectionStrings:Catalog) and the TenantDatabase settings pointed at the test PostgreSQL.
/// </summary>
public sealed class HostedTenantTests : IClassFixture<PostgresFixture>
{
    private readonly PostgresFixture _pg;

    public HostedTenantTests(PostgresFixture pg) => _pg = pg;

    [Fact]
    public async Task A_registered_shop_gets_its_own_database_and_its_owner_reaches_its_data()
    {
        // A fresh host per test rather than a class fixture, since every setting must be in place
        // before the first client starts the server.
        using var host = new ApiHost();
        host.Settings["ConnectionStrings:Catalog"] = _pg.CreateDatabase();
        host.Settings["TenantDatabase:DefaultServerHost"] = "127.0.0.1";
        host.Settings["TenantDatabase:DefaultServerPort"] = new NpgsqlConnectionStringBuilder(_pg.ServerConnectionString).Port.ToString();
        host.Settings["TenantDatabase:AllowedHosts:0"] = "127.0.0.1";
        // 32 random bytes, base64-encoded, so each run gets a new key.
        host.Settings["TenantDatabase:EncryptionKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var client = host.CreateClient();

        var registered = await ApiHost.DataAsync(await client.PostAsJsonAsync("/api/auth/register", new
        {
            name = "Corner Cafe", baseCurrency = "EGP", defaultLanguage = "en",
            ownerEmail = "owner@cafe.test", ownerPassword = "Passw0rd!1", ownerFullName = "Cafe Owner",
        }));
        var tenantId = registered.GetProperty("tenantId").GetString();
        Assert.Equal("provisioning", registered.GetProperty("status").GetString());

        // The provisioning worker creates, migrates and seeds the shop's database.
        string? status = null;
        // At most 120 checks with a half-second pause after each gives the worker about a minute;
        // the loop stops as soon as the status reads active.
        for (var i = 0; i < 120 && status != "active"; i++, await Task.Delay(500))
            status = (await ApiHost.DataAsync(await client.GetAsync($"/api/auth/tenant-status/{tenantId}")))
                .GetProperty("status").GetString();
        Assert.Equal("active", status);

        var login = await ApiHost.DataAsync(await client.PostAsJsonAsync("/api/auth/login",
            new { email = "owner@cafe.test", password = "Passw0rd!1" }));
        var owner = host.Bearer(login.GetProperty("auth").GetProperty("accessToken").GetString()!);
        await ApiHost.DataAsync(await owner.PostAsJsonAsync("/api/catalog/categories",
            new { nameAr = "مشروبات", nameEn = "Drinks", sortOrder = 1 }));
        Assert.True((await ApiHost.DataAsync(await owner.GetAsync("/api/roles"))).GetArrayLength() > 0);

        // The category went to the shop's own database, not the catalog.
        var tenantDb = new NpgsqlConnectionStringBuilder(_pg.ServerConnectionString) { Database = $"pos_tenant_{Guid.Parse(tenantId!):N}"[..23] };
        // The target database is named "pos_tenant_" plus the tenant id as 32 hex digits, cut to
        // 23 characters: the 11-character prefix and the id's first 12 hex digits.
        await using var connection = new NpgsqlConnection(tenantDb.ConnectionString);
        await connection.OpenAsync();
        await using var cmd = new NpgsqlCommand("SELECT \"TenantId\" FROM categories WHERE \"NameEn\" = 'Drinks'", connection);
        // The row's TenantId equals the registered id, so the category belongs to this shop.
        Assert.Equal(Guid.Parse(tenantId!), await cmd.ExecuteScalarAsync());
    }
}
