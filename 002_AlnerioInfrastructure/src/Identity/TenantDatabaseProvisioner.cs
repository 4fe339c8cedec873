/*
 * Provisions a dedicated PostgreSQL database and login role for one tenant, seeds it, and records
 * its encrypted credentials in the catalog. ProvisionAsync reads the tenant, its owner membership
 * and the owner user from the catalog context. It then connects to the server's postgres database
 * to create or update the role and to create the database if it is missing. Next it migrates the
 * new database through TenantDbContext, adds metadata and runs TenantInitializer with a new
 * default branch id. Only after all of that does it save a TenantDatabase row. Names come from the
 * tenant id, so a rerun targets the same role and database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Infrastructure.MultiTenancy;
using Alnerio.Infrastructure.Persistence;

namespace Alnerio.Infrastructure.Identity;

public sealed class TenantDatabaseProvisioner
{
	private readonly IProvisioningDbContext           provisioningDb;
	private readonly ICredentialEncryptionService     encryption;
	private readonly IConfiguration                  configuration;
	private readonly ILogger<TenantDatabaseProvisioner> logger;

	public TenantDatabaseProvisioner(
		IProvisioningDbContext              catalogDb,
		ICredentialEncryptionService       encryption,
		IConfiguration                     configuration,
		ILogger<TenantDatabaseProvisioner> logger)
	{
		this.provisioningDb = catalogDb;
		this.encryption    = encryption;
		this.configuration      = configuration;
		this.logger        = logger;
	}

	public async Task ProvisionAsync(Guid tenantId, CancellationToken ct)
	{
		// FirstAsync throws if the tenant or its Owner membership is missing, so provisioning
		// stops before touching the server.
		var tenant = await provisioningDb.Tenants.FirstAsync(t => t.Id == tenantId, ct);

		var ownerMembership = await provisioningDb.TenantUsers
			.FirstAsync(tu => tu.TenantId == tenantId && tu.Role == Domain.Identity.Enums.TenantUserRole.Owner, ct);

		var ownerUser = await provisioningDb.Users.FirstAsync(u => u.Id == ownerMembership.UserId, ct);

		var opts = configuration.GetSection("TenantDatabase").Get<TenantDatabaseOptions>()!;

		// The N format gives 32 hex digits with no hyphens. For example, an id starting
		// 3f2a9c1b-7d4e yields suffix 3f2a9c1b7d4e, database pos_tenant_3f2a9c1b7d4e and role
		// t_3f2a9c1b7d4e.
		var shortSuffix = tenantId.ToString("N")[..12];
		var dbName   = $"pos_tenant_{shortSuffix}";
		var dbUser   = $"t_{shortSuffix}";
		// A fresh password on every call; if the role already exists its password is reset to this
		// one, so a rerun stores credentials that match.
		var dbPassword = Guid.NewGuid().ToString("N");

		// Role and database commands run from the server's postgres database with the catalog
		// credentials, which therefore need rights to create roles and databases.
		var adminBuilder = new NpgsqlConnectionStringBuilder(configuration.GetConnectionString("Catalog")!);
		adminBuilder.Database   = "postgres";
		await using var adminConn = new NpgsqlConnection(adminBuilder.ConnectionString);
		await adminConn.OpenAsync(ct);

		// CREATE ROLE and CREATE DATABASE take no parameters, so only these existence checks are
		// parameterized. The names are put into quoted identifiers.
		await using (var cmd = new NpgsqlCommand("SELECT 1 FROM pg_roles WHERE rolname = @roleName", adminConn))
		{
			cmd.Parameters.AddWithValue("roleName", dbUser);
			var exists = await cmd.ExecuteScalarAsync(ct);
			if (exists is null)
			{
				var escapedPassword = dbPassword.Replace("'", "''");
				await using var createRole = new NpgsqlCommand(
					$"CREATE ROLE \"{dbUser}\" WITH LOGIN PASSWORD '{escapedPassword}' NOSUPERUSER NOCREATEDB NOCREATEROLE",
					adminConn);
				await createRole.ExecuteNonQueryAsync(ct);
			}
			else
			{
				var escapedPassword = dbPassword.Replace("'", "''");
				await using var alterRole = new NpgsqlCommand(
					$"ALTER ROLE \"{dbUser}\" WITH PASSWORD '{escapedPassword}'",
					adminConn);
				await alterRole.ExecuteNonQueryAsync(ct);
			}
		}

		// An existing database is left as is, including its owner.
		await using (var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @dbName", adminConn))
		{
			cmd.Parameters.AddWithValue("dbName", dbName);
			var exists = await cmd.ExecuteScalarAsync(ct);
			if (exists is null)
			{
				await using var createDb = new NpgsqlCommand(
					$"CREATE DATABASE \"{dbName}\" OWNER \"{dbUser}\"",
					adminConn);
				await createDb.ExecuteNonQueryAsync(ct);
			}
		}

		// The tenant connection uses the configured host and port and logs in as the tenant role,
		// not the admin account.
		var connString =
			$"Host={opts.DefaultServerHost};Port={opts.DefaultServerPort};" +
			$"Database={dbName};Username={dbUser};Password={dbPassword};" +
			$"Include Error Detail=true";

		var optionsBuilder = new DbContextOptionsBuilder<TenantDbContext>();
		// A separate history table keeps tenant migrations apart from any other migration history.
		optionsBuilder.UseNpgsql(connString,
			opt => opt.MigrationsHistoryTable("__EFMigrationsHistory_Tenant"));

		await using var tenantDb = new TenantDbContext(optionsBuilder.Options);
		await tenantDb.Database.MigrateAsync(ct);

		tenantDb.TenantMetadata.Add(new TenantMetadata
		{
			TenantId  = tenantId,
			CreatedAt = DateTime.UtcNow
		});

		tenantDb.CurrentTenantId = tenantId;
		var defaultBranchId = Guid.NewGuid();
		await TenantInitializer.InitializeAsync(
			tenantId, defaultBranchId, ownerMembership.UserId, ownerUser.FullName, tenantDb,
			tenant.Name, tenant.BaseCurrency, tenant.DefaultLanguage, ct, "terminal-1", true);

		var (encryptedCreds, kekId) = encryption.Encrypt(dbUser, dbPassword);

		provisioningDb.TenantDatabases.Add(new TenantDatabase
		{
			TenantId             = tenantId,
			ServerHost           = opts.DefaultServerHost,
			ServerPort           = opts.DefaultServerPort,
			DatabaseName         = dbName,
			EncryptedCredentials = encryptedCreds,
			KekId                = kekId,
			CreatedAt            = DateTime.UtcNow
		});

		// The catalog row is saved last. If any earlier step throws, no TenantDatabase row exists,
		// and a rerun repeats the idempotent role and database steps.
		await provisioningDb.SaveChangesAsync(ct);

		logger.LogInformation("Provisioned tenant DB {DbName} for tenant {TenantId}", dbName, tenantId);
	}
}
