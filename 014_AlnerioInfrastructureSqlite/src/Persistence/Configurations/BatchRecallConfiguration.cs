/*
 * Maps batch recalls to the batch_recalls table with length caps, required flags and decimal
 * precision. Most properties are read and written through their backing fields rather than their
 * accessors. Two tenant-scoped composite indexes serve lookups by status and initiation time, and
 * by lot number.
 */
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

public class BatchRecallConfiguration : IEntityTypeConfiguration<BatchRecall>
{
    public void Configure(EntityTypeBuilder<BatchRecall> builder)
    {
        builder.ToTable("batch_recalls");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        // With field access mode, EF Core reads and writes the backing field directly, so any
        // logic in the property's setter is skipped when rows are loaded or saved.
        builder.Property(e => e.LotNumber).HasMaxLength(100).IsRequired()
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.ManufacturerName).HasMaxLength(300)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.Reason).HasMaxLength(1000).IsRequired()
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.Status).HasMaxLength(20).IsRequired()
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.AffectedBatchCount)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        // Precision 18 with scale 6 allows 12 digits before the decimal point and 6 after, for
        // example 123456789012.123456.
        builder.Property(e => e.AffectedQuantity)
            .HasPrecision(18, 6)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.InitiatedByUserId)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.InitiatedAt)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.ResolvedByUserId)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.ResolvedAt)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.ResolutionNotes).HasMaxLength(2000)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        // Column order matters: queries must filter on TenantId first, and then Status and
        // InitiatedAt can narrow and order rows within that tenant.
        builder.HasIndex(e => new { e.TenantId, e.Status, e.InitiatedAt });
        builder.HasIndex(e => new { e.TenantId, e.LotNumber });
    }
}
