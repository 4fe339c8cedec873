/*
 * Maps a user's membership in a tenant to tenant_users, with the role stored as its enum name and
 * a default-tenant flag.
 */
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Identity.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Catalog;

public class TenantUserConfiguration : IEntityTypeConfiguration<TenantUser>
{
    public void Configure(EntityTypeBuilder<TenantUser> builder)
    {
        builder.ToTable("tenant_users");
        // No surrogate key — the composite PK is the identity.
        builder.HasKey(tu => new { tu.UserId, tu.TenantId });

        builder.Property(tu => tu.Role).IsRequired().HasConversion<string>()
            .HasMaxLength(20);
        // False is the CLR default, so EF omits it on insert and the database default false fills
        // in.
        builder.Property(tu => tu.IsDefaultTenant).IsRequired().HasDefaultValue(false);
        builder.Property(tu => tu.CreatedAt).IsRequired();
    }
}
