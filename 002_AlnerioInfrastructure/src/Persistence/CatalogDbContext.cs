/*
 * EF Core context for the catalog database that exposes the identity, tenant, tenant-database,
 * refresh-token, provisioning-job and shared-installation sets and serves both the provisioning
 * and the catalog interfaces.
 */
using System.Data.Common;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.SharedDatabase;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Persistence;

public class CatalogDbContext : DbContext, IProvisioningDbContext, ICatalogDbContext
{
    public CatalogDbContext(DbContextOptions<CatalogDbContext> options)
        : base(options)
    {
    }

    public DbSet<UserIdentity> Users => Set<UserIdentity>();
    public DbSet<TenantRecord> Tenants => Set<TenantRecord>();
    public DbSet<TenantUser> TenantUsers => Set<TenantUser>();
    public DbSet<TenantDatabase> TenantDatabases => Set<TenantDatabase>();
    public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();
    public DbSet<ProvisioningJob> ProvisioningJobs => Set<ProvisioningJob>();
    public DbSet<SharedInstallationManifest> SharedInstallationManifests => Set<SharedInstallationManifest>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Only configuration classes whose namespace contains Configurations.Catalog are applied.
        // A type with no namespace is skipped because the null comparison yields false, which
        // keeps every other configuration in the assembly out of this model.
        modelBuilder.ApplyConfigurationsFromAssembly(
            typeof(CatalogDbContext).Assembly,
            type => type.Namespace?.Contains("Configurations.Catalog") == true);
    }
}
