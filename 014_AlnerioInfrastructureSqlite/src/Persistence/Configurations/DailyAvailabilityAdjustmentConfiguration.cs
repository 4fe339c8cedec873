/*
 * Maps adjustment rows to daily_availability_adjustments, ties each one to a DailyAvailabilityDay
 * through DayId, and stores its decimal quantities as SQLite INTEGER columns through a converter.
 */
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Infrastructure.Sqlite.Persistence.Converters;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

public class DailyAvailabilityAdjustmentConfiguration : IEntityTypeConfiguration<DailyAvailabilityAdjustment>
{
    public void Configure(EntityTypeBuilder<DailyAvailabilityAdjustment> builder)
    {
        builder.ToTable("daily_availability_adjustments");
        builder.HasKey(a => a.Id);
        builder.Property(a => a.Id).ValueGeneratedNever();

        builder.Property(a => a.TenantId).IsRequired();
        builder.Property(a => a.Kind).IsRequired().HasMaxLength(10);
        // Quantity and the before and after values pass through DecimalToLongConverter.Monetary to
        // a long, so the database holds whole numbers that are turned back into decimals when
        // read.
        builder.Property(a => a.Quantity).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(a => a.RemainingBefore).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(a => a.RemainingAfter).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(a => a.IdempotencyKey).HasMaxLength(100);

        // Deleting a day also deletes its adjustments.
        builder.HasOne<DailyAvailabilityDay>()
            .WithMany()
            .HasForeignKey(a => a.DayId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(a => new { a.TenantId, a.DayId });
        // The filter applies the uniqueness rule only when a key is present. A second adjustment
        // with the same tenant and key fails on insert, and any number of rows without a key are
        // allowed.
        builder.HasIndex(a => new { a.TenantId, a.IdempotencyKey }).HasDatabaseName("UX_daily_availability_adjustments_IdempotencyKey").IsUnique().HasFilter("\"IdempotencyKey\" IS NOT NULL");
    }
}
