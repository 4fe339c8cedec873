/*
 * Maps user accounts to the users table with a unique email, name, password hash, active flag,
 * lockout end and failed-login count.
 */
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Catalog;

public class UserIdentityConfiguration : IEntityTypeConfiguration<UserIdentity>
{
    public void Configure(EntityTypeBuilder<UserIdentity> builder)
    {
        builder.ToTable("users");
        builder.HasKey(u => u.Id);

        builder.Property(u => u.Email).IsRequired().HasMaxLength(255);
        builder.Property(u => u.FullName).IsRequired().HasMaxLength(200);
        builder.Property(u => u.PasswordHash).IsRequired().HasMaxLength(500);
        // ValueGeneratedNever makes EF always send IsActive, so an entity set to false is stored
        // as false rather than replaced by the default true.
        builder.Property(u => u.IsActive).IsRequired().HasDefaultValue(true).ValueGeneratedNever();
        builder.Property(u => u.LockoutEnd);
        builder.Property(u => u.FailedLoginCount).IsRequired().HasDefaultValue(0);
        builder.Property(u => u.CreatedAt).IsRequired();
        builder.Property(u => u.ModifiedAt);

        // A second account with the same stored email fails on insert.
        builder.HasIndex(u => u.Email).IsUnique();
    }
}
