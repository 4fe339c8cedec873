/*
 * Maps adjustments to a daily availability day, storing the kind, the quantity and the remaining
 * amount before and after. Each adjustment is linked to its day with cascading delete, and a
 * filtered unique index lets the database reject a repeated idempotency key.
 */
using Alnerio.Domain.Catalog.DailyAvailability;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

public class DailyAvailabilityAdjustmentConfiguration : IEntityTypeConfiguration<DailyAvailabilityAdjustment>
{
    public void Configure(EntityTypeBuilder<DailyAvailabilityAdjustment> builder)
    {
        builder.ToTable("daily_availability_adjustments", t =>
        {
            t.HasCheckConstraint(
                "CK_daily_availability_adjustments_Kind",
                "\"Kind\" IN ('Add', 'Set', 'Reopen')");
        });

        builder.HasKey(a => a.Id);
        // EF will not generate the Id, so code must assign it before saving.
        builder.Property(a => a.Id).ValueGeneratedNever();

        builder.Property(a => a.TenantId).IsRequired();
        // The longest allowed kind, 'Reopen', has six characters and fits the 10-character limit.
        builder.Property(a => a.Kind).IsRequired().HasMaxLength(10);
        builder.Property(a => a.Quantity).HasPrecision(18, 4);
        builder.Property(a => a.RemainingBefore).HasPrecision(18, 4);
        builder.Property(a => a.RemainingAfter).HasPrecision(18, 4);
        builder.Property(a => a.IdempotencyKey).HasMaxLength(100);

        builder.HasOne<DailyAvailabilityDay>()
            .WithMany()
            .HasForeignKey(a => a.DayId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(a => new { a.TenantId, a.DayId });
        // The filter leaves out rows whose key is null, so any number of adjustments can be saved
        // without a key. A second insert with the same key in the same tenant fails.
        builder.HasIndex(a => new { a.TenantId, a.IdempotencyKey })
            .HasDatabaseName("UX_daily_availability_adjustments_IdempotencyKey")
            .IsUnique()
            .HasFilter("\"IdempotencyKey\" IS NOT NULL");
    }
}
