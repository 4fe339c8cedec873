/*
 * Maps the Department entity onto the departments table for EF Core. It sets column lengths,
 * required flags and database defaults, adds indexes, and declares two restricting foreign keys.
 * These rules reach the database only through migrations generated from this model. Most mapped
 * properties end up in field access mode.
 */
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// <see cref="Department"/> persistence mapping. The natural composite key
/// is <c>(TenantId, BootstrapKey)</c> partially indexed (BootstrapKey is
/// nullable; admin-added rows don't carry one). Composite secondary index
/// <c>(TenantId, SortOrder)</c> drives the bootstrap-order listing query.
/// FKs to <c>TicketTypes</c> (Restrict) and the optional
/// <c>TicketNumerator</c> (Restrict).
/// </summary>
public class DepartmentConfiguration : IEntityTypeConfiguration<Department>
{
    public void Configure(EntityTypeBuilder<Department> builder)
    {
        builder.ToTable("departments");

        builder.HasKey(d => d.Id);
        builder.Property(d => d.TenantId).IsRequired();

        builder.Property(d => d.NameAr).IsRequired().HasMaxLength(60);
        builder.Property(d => d.NameEn).IsRequired().HasMaxLength(60);
        builder.Property(d => d.Color).IsRequired().HasMaxLength(7);
        builder.Property(d => d.Icon).IsRequired().HasMaxLength(40);
        builder.Property(d => d.TicketTypeId).IsRequired();
        // The enum is stored as its integer value, so renumbering or reordering its members
        // changes what existing rows mean, while renaming them does not.
        builder.Property(d => d.EntryMode).IsRequired().HasConversion<int>();
        builder.Property(d => d.SortOrder).IsRequired();
        builder.Property(d => d.IsDefault).IsRequired().HasDefaultValue(false);
        // ValueGeneratedNever makes EF send IsActive on every insert; without it a false value
        // would be treated as unset and the database default of true would be stored instead.
        builder.Property(d => d.IsActive).IsRequired().HasDefaultValue(true).ValueGeneratedNever();
        builder.Property(d => d.BootstrapKey).HasMaxLength(50);
        builder.Property(d => d.ConfirmUnsentBeforePay);
        builder.Property(d => d.CreatedAt).IsRequired();

        // Lookup by logical key — what the seeder uses to skip rows that
        // already exist. Partial because BootstrapKey is NULL for
        // admin-added departments.
        builder.HasIndex(d => new { d.TenantId, d.BootstrapKey })
            .IsUnique()
            .HasDatabaseName("ix_departments_tenant_bootstrap_key")
            .HasFilter("\"BootstrapKey\" IS NOT NULL");

        builder.HasIndex(d => d.TenantId);
        builder.HasIndex(d => new { d.TenantId, d.SortOrder });

        // No navigation property is declared on either side; only the foreign key column links the
        // rows, and Restrict makes deleting a referenced ticket type fail instead of removing
        // departments.
        builder.HasOne<TicketType>()
            .WithMany()
            .HasForeignKey(d => d.TicketTypeId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne<TicketNumerator>()
            .WithMany()
            .HasForeignKey(d => d.TicketNumeratorId)
            .OnDelete(DeleteBehavior.Restrict);

        // Each property below must have a backing field EF can find, otherwise model building
        // throws; loading and saving then bypass any logic in the property setters.
        builder.Property(d => d.NameAr).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(d => d.NameEn).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(d => d.Color).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(d => d.Icon).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(d => d.TicketTypeId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(d => d.EntryMode).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(d => d.TicketNumeratorId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(d => d.SortOrder).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(d => d.IsDefault).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(d => d.IsActive).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(d => d.BootstrapKey).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(d => d.CreatedAt).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}
