using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Alnerio.Domain.Automation.Entities;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// EF Fluent configuration for <see cref="TicketStateGroup"/>.
///
/// Notes:
/// - <c>Code</c> is the immutable API key (admin-supplied at create time).
/// - Partial unique index on <c>BootstrapKey IS NOT NULL</c>; admin rows
///   (BootstrapKey NULL) are excluded from the partial index entirely. <c>HasFilter</c> emits
///   the SQL predicate <c>"BootstrapKey" IS NOT NULL</c> on PostgreSQL.
/// - <c>HasIndex(TenantId, Code).IsUnique()</c> enforces per-tenant Code uniqueness.
/// </summary>
public class TicketStateGroupConfiguration : IEntityTypeConfiguration<TicketStateGroup>
{
    /// <summary>
    /// Groups are identified by Code for API use and by BootstrapKey for rows created by seeding.
    /// </summary>
    public void Configure(EntityTypeBuilder<TicketStateGroup> builder)
    {
        builder.ToTable("ticket_state_groups");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.Code).IsRequired().HasMaxLength(50).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.NameAr).IsRequired().HasMaxLength(100).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.NameEn).IsRequired().HasMaxLength(100).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.SortOrder).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.IsActive).IsRequired().UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.BootstrapKey).HasMaxLength(50).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.CreatedAt).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.ModifiedAt).UsePropertyAccessMode(PropertyAccessMode.Field);

        // Code is unique only within a tenant; two tenants may use the same Code.
        builder.HasIndex(e => new { e.TenantId, e.Code }).IsUnique();

        // Partial unique index: BootstrapKey unique among non-null rows per tenant.
        builder.HasIndex(e => new { e.TenantId, e.BootstrapKey })
            .IsUnique()
            .HasDatabaseName("ix_ticket_state_groups_tenant_bootstrap_key")
            .HasFilter("\"BootstrapKey\" IS NOT NULL");
    }
}

/// <summary>
/// EF Fluent configuration for <see cref="TicketStateGroupTicketType"/>.
/// Partial unique index on <c>(TenantId, TicketTypeId) WHERE IsMain = true</c> — enforces the
/// "each ticket type has at most one main group" invariant per tenant.
/// </summary>
public class TicketStateGroupTicketTypeConfiguration : IEntityTypeConfiguration<TicketStateGroupTicketType>
{
    /// <summary>
    /// Links a state group to a ticket type; a type may have several groups but at most one main
    /// one.
    /// </summary>
    public void Configure(EntityTypeBuilder<TicketStateGroupTicketType> builder)
    {
        builder.ToTable("ticket_state_group_ticket_types");
        builder.HasKey(e => e.Id);

        // Prevents linking the same group to the same ticket type twice.
        builder.HasIndex(e => new { e.GroupId, e.TicketTypeId }).IsUnique();
        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.GroupId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.TicketTypeId).UsePropertyAccessMode(PropertyAccessMode.Field);
        // Serves lookups of all groups for a ticket type within a tenant.
        builder.HasIndex(e => new { e.TenantId, e.TicketTypeId });

        builder.Property(e => e.IsMain)
            .IsRequired()
            .HasDefaultValue(false)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        // Only rows with IsMain true enter this index, so a second main group for the same type
        // fails on insert or update, while non-main links are unlimited.
        builder.HasIndex(e => new { e.TenantId, e.TicketTypeId }, "UX_ticket_state_group_ticket_types_one_main")
            .IsUnique()
            .HasFilter("\"IsMain\"");

        // Deleting a group or a ticket type cascades to its links.
        builder.HasOne<TicketStateGroup>().WithMany().HasForeignKey(e => e.GroupId)
            .OnDelete(DeleteBehavior.Cascade);
        // The fully qualified name is used here because this file imports only the Automation
        // entities namespace.
        builder.HasOne<Alnerio.Domain.Settings.Entities.TicketType>().WithMany().HasForeignKey(e => e.TicketTypeId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
