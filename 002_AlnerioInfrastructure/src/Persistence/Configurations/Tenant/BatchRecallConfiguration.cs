/*
 * Maps batch recalls onto batch_recalls for Entity Framework Core. It sets required columns,
 * length limits, decimal precision and a database check on Status. It also adds two indexes that
 * lead with TenantId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// Mapeo de BatchRecall.
/// </summary>
public class BatchRecallConfiguration : IEntityTypeConfiguration<BatchRecall>
{
    public void Configure(EntityTypeBuilder<BatchRecall> builder)
    {
        builder.ToTable("batch_recalls", t =>
        {
            // Status is stored as text, so this check rejects any row whose Status is not exactly
            // 'Active' or 'Resolved', case included. The 20-character limit set below fits both
            // values.
            t.HasCheckConstraint("CK_batch_recalls_Status", "\"Status\" IN ('Active', 'Resolved')");
        });

        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId)
               .IsRequired();

        // Field access mode makes EF Core read and write the backing field rather than the
        // property, so loading and saving bypass any property getter or setter logic. The same
        // applies to each property configured this way.
        builder.Property(e => e.LotNumber)
               .IsRequired()
               .HasMaxLength(100)
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.ManufacturerName)
               .HasMaxLength(300)
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.Reason)
               .IsRequired()
               .HasMaxLength(1000)
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.Status)
               .IsRequired()
               .HasMaxLength(20)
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

        builder.Property(e => e.ResolutionNotes)
               .HasMaxLength(2000)
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        // Suits listing a tenant's recalls by status in order of InitiatedAt. The next index suits
        // finding a tenant's recalls for a lot number.
        builder.HasIndex(e => new { e.TenantId, e.Status, e.InitiatedAt });
        builder.HasIndex(e => new { e.TenantId, e.LotNumber });
    }
}
