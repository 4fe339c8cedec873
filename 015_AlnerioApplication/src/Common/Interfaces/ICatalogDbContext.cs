using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Common.Interfaces;

/// <summary>The catalog database: sign-in identities, tenants, memberships and refresh tokens.</summary>
public interface ICatalogDbContext
{
    DbSet<UserIdentity> Users { get; }
    DbSet<TenantRecord> Tenants { get; }
    DbSet<TenantUser> TenantUsers { get; }
    DbSet<RefreshToken> RefreshTokens { get; }

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
