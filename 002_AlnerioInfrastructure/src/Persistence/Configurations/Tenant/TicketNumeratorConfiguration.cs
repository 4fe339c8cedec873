/*
 * Maps the TicketNumerator entity to the ticket_numerators table with EF Core. It sets required
 * columns and length limits, stores ResetPolicy as an int, and adds a unique index on (TenantId,
 * SystemKey). EF reads and writes most scalar properties through their backing fields.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Alnerio.Domain.Settings.Entities;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

public class TicketNumeratorConfiguration : IEntityTypeConfiguration<TicketNumerator>
{
    public void Configure(EntityTypeBuilder<TicketNumerator> builder)
    {
        builder.ToTable("ticket_numerators");
        builder.HasKey(n => n.Id);

        builder.Property(n => n.TenantId).IsRequired();
        builder.Property(n => n.Name).HasMaxLength(100).IsRequired();
        builder.Property(n => n.SystemKey).HasMaxLength(50);
        builder.Property(n => n.Prefix).HasMaxLength(8).IsRequired();
        builder.Property(n => n.PadWidth).IsRequired();
        // The enum is stored as its numeric value, so renumbering or reordering its members
        // changes what existing rows mean.
        builder.Property(n => n.ResetPolicy).HasConversion<int>().IsRequired();
        builder.Property(n => n.HasIssued).IsRequired();
        builder.Property(n => n.CreatedAt).IsRequired();

        // SystemKey is optional, so the per-tenant uniqueness only matters for rows that carry a
        // key. PostgreSQL treats NULLs as distinct in a unique index, so several keyless
        // numerators can exist per tenant.
        builder.HasIndex(n => new { n.TenantId, n.SystemKey }).IsUnique();

        // With field access, EF reads and writes the backing fields directly, so logic in the
        // property setters is skipped when rows load.
        builder.Property(n => n.Name).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.Prefix).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.PadWidth).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.ResetPolicy).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.HasIssued).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.SystemKey).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.CreatedAt).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}
