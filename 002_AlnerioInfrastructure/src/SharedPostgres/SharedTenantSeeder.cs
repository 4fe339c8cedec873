using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Identity.Enums;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// Seeds the first-run shell of a new shared installation: a pending owner (inactive, no password,
/// claimed by the owner wizard), the one tenant and its link, then the tenant database's canary
/// row and initial data. Each step is skipped when its row already exists, so a setup resumed
/// after a crash, with the same derived ids, completes instead of duplicating.
/// </summary>
public sealed class SharedTenantSeeder
{
    public async Task SeedFirstRunShellAsync(
        CatalogDbContext catalog,
        TenantDbContext tenant,
        Guid tenantId,
        Guid ownerId,
        Guid branchId,
        string businessName,
        DateTime now,
        CancellationToken ct = default)
    {
        if (!await catalog.Users.AnyAsync(u => u.Id == ownerId, ct))
        {
            catalog.Users.Add(new UserIdentity
            {
                Id = ownerId,
                Email = "pending-owner@setup.local",
                FullName = "Owner",
                PasswordHash = string.Empty,
                IsActive = false,
                CreatedAt = now
            });
            await catalog.SaveChangesAsync(ct);
        }

        if (!await catalog.Tenants.AnyAsync(t => t.Id == tenantId, ct))
        {
            catalog.Tenants.Add(new TenantRecord
            {
                Id = tenantId,
                Name = businessName,
                OwnerUserId = ownerId,
                Status = TenantStatus.Active,
                CreatedAt = now
            });
            await catalog.SaveChangesAsync(ct);
        }

        if (!await catalog.TenantUsers.AnyAsync(tu => tu.TenantId == tenantId && tu.UserId == ownerId, ct))
        {
            catalog.TenantUsers.Add(new TenantUser
            {
                UserId = ownerId,
                TenantId = tenantId,
                Role = TenantUserRole.Owner,
                IsDefaultTenant = true,
                CreatedAt = now
            });
            await catalog.SaveChangesAsync(ct);
        }

        // The canary row and the initial data are written by the initializer's single save, so
        // either both are there or neither is.
        if (await tenant.TenantMetadata.AnyAsync(ct))
            return;

        tenant.CurrentTenantId = tenantId;
        tenant.TenantMetadata.Add(TenantMetadata.Create(tenantId, businessName, "EGP", "ar-EG"));
        await TenantInitializer.InitializeAsync(
            tenantId, branchId, ownerId, "Owner",
            tenant,
            businessName,
            "EGP",
            "ar",
            ct,
            null,
            false);
    }
}
