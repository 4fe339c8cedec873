using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// The desktop's own catalog store: users, tenants, tenant memberships and refresh tokens.
/// </summary>
public sealed class DesktopCatalogDbContext : DbContext, ICatalogDbContext
{
    public DesktopCatalogDbContext(DbContextOptions<DesktopCatalogDbContext> options) : base(options)
    {
    }

    public DbSet<UserIdentity> Users { get; set; } = default!;
    public DbSet<TenantRecord> Tenants { get; set; } = default!;
    public DbSet<TenantUser> TenantUsers { get; set; } = default!;
    public DbSet<RefreshToken> RefreshTokens { get; set; } = default!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<UserIdentity>(b =>
        {
            b.ToTable("_catalog_users");
            b.HasKey(e => e.Id);
            b.Property(e => e.Email).HasMaxLength(255).IsRequired();
            b.Property(e => e.FullName).HasMaxLength(200).IsRequired();
            b.Property(e => e.PasswordHash).HasMaxLength(500).IsRequired();
            b.HasIndex(e => e.Email).IsUnique();
        });

        modelBuilder.Entity<TenantRecord>(b =>
        {
            b.ToTable("_catalog_tenants");
            b.HasKey(e => e.Id);
            b.Property(e => e.Name).HasMaxLength(200).IsRequired();
            b.Property(e => e.BaseCurrency).HasMaxLength(10).HasDefaultValue("EGP");
            b.Property(e => e.DefaultLanguage).HasMaxLength(10).HasDefaultValue("ar-EG");
            // The status is stored as the enum member's name, so renaming a member leaves existing
            // rows unreadable.
            b.Property(e => e.Status).HasConversion<string>().HasMaxLength(30).IsRequired();
        });

        modelBuilder.Entity<TenantUser>(b =>
        {
            b.ToTable("_catalog_tenant_users");
            // A user can hold at most one membership row per tenant. Removing either the user or
            // the tenant removes the membership through the cascade.
            b.HasKey(e => new { e.UserId, e.TenantId });
            b.Property(e => e.Role).HasConversion<string>().HasMaxLength(20);
            b.HasOne<UserIdentity>().WithMany().HasForeignKey(e => e.UserId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne<TenantRecord>().WithMany().HasForeignKey(e => e.TenantId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<RefreshToken>(b =>
        {
            b.ToTable("_catalog_refresh_tokens");
            b.HasKey(e => e.Id);
            b.Property(e => e.TokenHash).HasMaxLength(500).IsRequired();
            // This index is deliberately not unique, because one user may hold several live
            // refresh tokens for the same tenant, one per login session.
            b.HasIndex(e => new { e.UserId, e.TenantId });
            // Tokens are looked up by hash, and two tokens may never share a hash.
            b.HasIndex(e => e.TokenHash).IsUnique();
            b.HasOne<UserIdentity>().WithMany().HasForeignKey(e => e.UserId).OnDelete(DeleteBehavior.Cascade);
            b.HasOne<TenantRecord>().WithMany().HasForeignKey(e => e.TenantId).OnDelete(DeleteBehavior.Cascade);
        });
    }

    /// <summary>
    /// First-run bootstrap: creates all catalog tables if they don't already exist.
    /// Uses plain <c>CREATE TABLE IF NOT EXISTS</c> statements rather than migrations.
    /// </summary>
    public async Task EnsureCatalogTablesAsync()
    {
        // Creation order follows the foreign keys: users first, then tenants, which reference
        // users, then the two tables that reference both.
        await Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "_catalog_users" (
                "Id" TEXT NOT NULL PRIMARY KEY,
                "Email" TEXT NOT NULL,
                "FullName" TEXT NOT NULL,
                "PasswordHash" TEXT NOT NULL,
                "IsActive" INTEGER NOT NULL DEFAULT 1,
                "LockoutEnd" TEXT NULL,
                "FailedLoginCount" INTEGER NOT NULL DEFAULT 0,
                "CreatedAt" TEXT NOT NULL,
                "ModifiedAt" TEXT NULL
            );
            """);
        // This index name matches the one the model declares for Email, so both schema paths yield
        // the same index.
        await Database.ExecuteSqlRawAsync("""
            CREATE UNIQUE INDEX IF NOT EXISTS "IX__catalog_users_Email" ON "_catalog_users" ("Email");
            """);

        await Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "_catalog_tenants" (
                "Id" TEXT NOT NULL PRIMARY KEY,
                "Name" TEXT NOT NULL,
                "BaseCurrency" TEXT NOT NULL DEFAULT 'EGP',
                "DefaultLanguage" TEXT NOT NULL DEFAULT 'ar-EG',
                "Status" TEXT NOT NULL,
                "OwnerUserId" TEXT NOT NULL,
                "CreatedAt" TEXT NOT NULL,
                "ModifiedAt" TEXT NULL,
                FOREIGN KEY ("OwnerUserId") REFERENCES "_catalog_users" ("Id")
            );
            """);

        await Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "_catalog_tenant_users" (
                "UserId" TEXT NOT NULL,
                "TenantId" TEXT NOT NULL,
                "Role" TEXT NOT NULL DEFAULT 'Member',
                "IsDefaultTenant" INTEGER NOT NULL DEFAULT 0,
                "CreatedAt" TEXT NOT NULL,
                PRIMARY KEY ("UserId", "TenantId"),
                FOREIGN KEY ("UserId") REFERENCES "_catalog_users" ("Id") ON DELETE CASCADE,
                FOREIGN KEY ("TenantId") REFERENCES "_catalog_tenants" ("Id") ON DELETE CASCADE
            );
            """);

        await Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS "_catalog_refresh_tokens" (
                "Id" TEXT NOT NULL PRIMARY KEY,
                "UserId" TEXT NOT NULL,
                "TenantId" TEXT NOT NULL,
                "TokenHash" TEXT NOT NULL,
                "ExpiresAt" TEXT NOT NULL,
                "CreatedAt" TEXT NOT NULL,
                "RevokedAt" TEXT NULL,
                "TerminalId" TEXT NULL,
                "BoundPrinterId" TEXT NULL,
                FOREIGN KEY ("UserId") REFERENCES "_catalog_users" ("Id") ON DELETE CASCADE,
                FOREIGN KEY ("TenantId") REFERENCES "_catalog_tenants" ("Id") ON DELETE CASCADE
            );
            """);
        // A UNIQUE index on (UserId, TenantId) would allow only one refresh token per user
        // and tenant, so a second login session would violate it. Such an index is dropped
        // explicitly, since CREATE TABLE IF NOT EXISTS above never alters an existing table,
        // and is then recreated as a plain index.
        await DropIndexIfUniqueAsync("_catalog_refresh_tokens", "IX__catalog_refresh_tokens_UserId_TenantId");
        // If a plain index of this name already exists, this is a no-op. If a unique one was just
        // dropped, this recreates it as non-unique.
        await Database.ExecuteSqlRawAsync("""
            CREATE INDEX IF NOT EXISTS "IX__catalog_refresh_tokens_UserId_TenantId"
                ON "_catalog_refresh_tokens" ("UserId", "TenantId");
            """);
        await Database.ExecuteSqlRawAsync("""
            CREATE UNIQUE INDEX IF NOT EXISTS "IX__catalog_refresh_tokens_TokenHash"
                ON "_catalog_refresh_tokens" ("TokenHash");
            """);

        // `CREATE TABLE IF NOT EXISTS` above never alters an existing table, so columns
        // introduced after the catalog was first created have to be added separately —
        // otherwise upgrading an existing desktop install would hit "no such column".
        await EnsureColumnAsync("_catalog_refresh_tokens", "TerminalId", "TEXT NULL");
        await EnsureColumnAsync("_catalog_refresh_tokens", "BoundPrinterId", "TEXT NULL");
    }

    /// <summary>
    /// Drops <paramref name="index"/> on <paramref name="table"/> if it exists and is UNIQUE.
    /// Non-unique indexes are left alone; a missing index is a no-op.
    /// </summary>
    private async Task DropIndexIfUniqueAsync(string table, string index)
    {
        // This may be a connection the caller already opened, for example inside a transaction.
        var connection = Database.GetDbConnection();
        // The connection is closed only if it was opened here, so a caller's open connection and
        // transaction stay intact.
        var openedHere = false;
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync();
            openedHere = true;
        }

        try
        {
            var unique = false;
            await using (var probe = connection.CreateCommand())
            {
                probe.CommandText = $"PRAGMA index_list(\"{table}\");";
                await using var reader = await probe.ExecuteReaderAsync();
                // PRAGMA index_list returns: seq, name, unique, origin, partial.
                while (await reader.ReadAsync())
                {
                    // The index name must match exactly, since SQLite stores it as written here.
                    if (string.Equals(reader.GetString(1), index, StringComparison.Ordinal))
                    {
                        // Column 2 is 1 for a unique index and 0 otherwise.
                        unique = reader.GetInt64(2) == 1;
                        break;
                    }
                }
            }

            // This runs after the probe's reader has been disposed, so no reader is still open on
            // the connection when the DROP executes.
            if (unique)
            {
                await using var drop = connection.CreateCommand();
                drop.CommandText = $"DROP INDEX \"{index}\";";
                await drop.ExecuteNonQueryAsync();
            }
        }
        finally
        {
            if (openedHere)
            {
                await connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Adds <paramref name="column"/> to <paramref name="table"/> if it doesn't already
    /// exist. SQLite has no "ADD COLUMN IF NOT EXISTS", so existing columns are checked via
    /// <c>PRAGMA table_info</c> first.
    /// </summary>
    private async Task EnsureColumnAsync(string table, string column, string type)
    {
        // As in DropIndexIfUniqueAsync, a connection that was already open is left open on exit.
        var connection = Database.GetDbConnection();
        var openedHere = false;
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync();
            openedHere = true;
        }

        try
        {
            bool exists = false;
            await using (var probe = connection.CreateCommand())
            {
                probe.CommandText = $"PRAGMA table_info(\"{table}\");";
                await using var reader = await probe.ExecuteReaderAsync();
                // PRAGMA table_info returns: cid, name, type, notnull, dflt_value, pk.
                while (await reader.ReadAsync())
                {
                    // SQLite column names are case-insensitive, so "terminalid" already counts as
                    // present.
                    if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break;
                    }
                }
            }

            if (!exists)
            {
                await using var alter = connection.CreateCommand();
                // ADD COLUMN cannot add a NOT NULL column without a default to a table that has
                // rows. A type such as "TEXT NULL" avoids that.
                alter.CommandText = $"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {type};";
                await alter.ExecuteNonQueryAsync();
            }
        }
        finally
        {
            if (openedHere)
            {
                await connection.CloseAsync();
            }
        }
    }
}
