/*
 * Maps a product's availability days to daily_availability_days, with each day belonging to one
 * ProductDailyAvailability. Each quantity column from Opening to WrittenOffBase is stored as
 * INTEGER through the decimal-to-long converter.
 */
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Infrastructure.Sqlite.Persistence.Converters;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

public class DailyAvailabilityDayConfiguration : IEntityTypeConfiguration<DailyAvailabilityDay>
{
    public void Configure(EntityTypeBuilder<DailyAvailabilityDay> builder)
    {
        builder.ToTable("daily_availability_days");
        builder.HasKey(d => d.Id);
        builder.Property(d => d.Id).ValueGeneratedNever();

        builder.Property(d => d.TenantId).IsRequired();
        builder.Property(d => d.UnitCode).IsRequired().HasMaxLength(8);
        builder.Property(d => d.Opening).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(d => d.Added).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(d => d.Corrected).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(d => d.Sold).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(d => d.GivenBack).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(d => d.Remaining).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(d => d.Leftover).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(d => d.Carried).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(d => d.WrittenOffBase).HasConversion<long>(DecimalToLongConverter.Monetary).HasColumnType("INTEGER");
        builder.Property(d => d.CloseKind).HasMaxLength(20);
        builder.Property(d => d.WriteOffStatus).IsRequired().HasMaxLength(20);

        // IsOpen and Counters get no columns, so SQL-translated queries cannot use them. In the
        // database, whether a day is open is known only through ClosedAt, and the filtered index
        // below relies on that.
        builder.Ignore(d => d.IsOpen);
        builder.Ignore(d => d.Counters);

        // Restrict makes deleting an availability fail while any of its days exist, unlike the
        // cascade from a day to its adjustments.
        builder.HasOne<ProductDailyAvailability>()
            .WithMany()
            .HasForeignKey(d => d.AvailabilityId)
            .OnDelete(DeleteBehavior.Restrict);

        // At most one row with a null ClosedAt is allowed per tenant, product and branch, so
        // opening a second day before the first is closed fails in the database. Closed days fall
        // outside the filter, so there is no limit on them.
        builder.HasIndex(d => new { d.TenantId, d.ProductId, d.BranchId }).HasDatabaseName("UX_daily_availability_days_one_open").IsUnique().HasFilter("\"ClosedAt\" IS NULL");
        builder.HasIndex(d => new { d.TenantId, d.BranchId, d.BusinessDate });
        builder.HasIndex(d => new { d.TenantId, d.ProductId, d.BranchId, d.BusinessDate });
    }
}
