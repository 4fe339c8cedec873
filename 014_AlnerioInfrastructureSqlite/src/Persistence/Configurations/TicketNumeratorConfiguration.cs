/*
 * Maps TicketNumerator to the ticket_numerators table; tickets store a numerator's id as part of
 * their unique numbering key. Most properties are read and written through backing fields.
 */
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Settings.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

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
        // ResetPolicy is stored as its integer enum value, so renumbering the enum members would
        // change what existing rows mean.
        builder.Property(n => n.ResetPolicy).HasConversion<int>().IsRequired();
        builder.Property(n => n.HasIssued).IsRequired();
        builder.Property(n => n.CreatedAt).IsRequired();

        // SystemKey is optional, and SQLite treats NULLs as distinct in unique indexes, so a
        // tenant may have many numerators without a key but only one per non-null key.
        builder.HasIndex(n => new { n.TenantId, n.SystemKey }).IsUnique();

        // EF loads and saves these values through backing fields, so no property setter logic
        // runs.
        builder.Property(n => n.Name).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.Prefix).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.PadWidth).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.ResetPolicy).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.HasIssued).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.SystemKey).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(n => n.CreatedAt).UsePropertyAccessMode(PropertyAccessMode.Field);
    }
}
