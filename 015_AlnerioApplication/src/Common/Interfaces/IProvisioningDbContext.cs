/*
 * Shares Users, Tenants and TenantUsers with ICatalogDbContext, adds the tenant database and
 * provisioning job sets, and leaves out RefreshTokens, so provisioning code cannot reach refresh
 * tokens through it.
 */
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Common.Interfaces;

/// <summary>The catalog database as tenant registration and provisioning see it.</summary>
public interface IProvisioningDbContext
{
    DbSet<UserIdentity> Users { get; }
    DbSet<TenantRecord> Tenants { get; }
    DbSet<TenantUser> TenantUsers { get; }
    DbSet<TenantDatabase> TenantDatabases { get; }
    DbSet<ProvisioningJob> ProvisioningJobs { get; }

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
