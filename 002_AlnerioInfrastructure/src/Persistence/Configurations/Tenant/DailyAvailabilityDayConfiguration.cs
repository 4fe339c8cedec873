/*
 * Maps a product's availability for one business day in one branch: the quantity counters, the
 * close kind and the write-off status, each in its own column. Every day belongs to a
 * ProductDailyAvailability row, and that row cannot be deleted while days still reference it. The
 * indexes allow only one open day per product and branch and support lookups by date.
 */
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.DailyAvailability;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

public class DailyAvailabilityDayConfiguration : IEntityTypeConfiguration<DailyAvailabilityDay>
{
    public void Configure(EntityTypeBuilder<DailyAvailabilityDay> builder)
    {
        builder.ToTable("daily_availability_days", t =>
        {
            // CloseKind may be null, as this constraint allows explicitly. WriteOffStatus is
            // required and must be one of six values, all within its 20-character limit.
            t.HasCheckConstraint(
                "CK_daily_availability_days_CloseKind",
                "\"CloseKind\" IS NULL OR \"CloseKind\" IN ('Reset', 'CarryOver', 'Deactivated')");
            t.HasCheckConstraint(
                "CK_daily_availability_days_WriteOffStatus",
                "\"WriteOffStatus\" IN ('None', 'Posted', 'Partial', 'NotLinked', 'FeatureOff', 'NotPosted')");
        });

        builder.HasKey(d => d.Id);
        // The Id is never generated by EF, so it must be assigned in code before the day is saved.
        builder.Property(d => d.Id).ValueGeneratedNever();

        builder.Property(d => d.TenantId).IsRequired();
        builder.Property(d => d.UnitCode).IsRequired().HasMaxLength(8);
        builder.Property(d => d.Opening).HasPrecision(18, 4);
        builder.Property(d => d.Added).HasPrecision(18, 4);
        builder.Property(d => d.Corrected).HasPrecision(18, 4);
        builder.Property(d => d.Sold).HasPrecision(18, 4);
        builder.Property(d => d.GivenBack).HasPrecision(18, 4);
        builder.Property(d => d.Remaining).HasPrecision(18, 4);
        builder.Property(d => d.Leftover).HasPrecision(18, 4);
        builder.Property(d => d.Carried).HasPrecision(18, 4);
        builder.Property(d => d.WrittenOffBase).HasPrecision(18, 4);
        builder.Property(d => d.CloseKind).HasMaxLength(20);
        builder.Property(d => d.WriteOffStatus).IsRequired().HasMaxLength(20);

        // IsOpen and Counters are not mapped, so they are neither stored nor loaded, and any
        // values they return must come from mapped members.
        builder.Ignore(d => d.IsOpen);
        builder.Ignore(d => d.Counters);

        builder.HasOne<ProductDailyAvailability>()
            .WithMany()
            .HasForeignKey(d => d.AvailabilityId)
            .OnDelete(DeleteBehavior.Restrict);

        // At most one open day per product/branch: the filtered unique index
        // only covers rows that have not been closed yet.
        builder.HasIndex(d => new { d.TenantId, d.ProductId, d.BranchId })
            .HasDatabaseName("UX_daily_availability_days_one_open")
            .IsUnique()
            .HasFilter("\"ClosedAt\" IS NULL");
        // The unique index above covers only open rows, so queries over closed days by date rely
        // on these two unfiltered indexes.
        builder.HasIndex(d => new { d.TenantId, d.BranchId, d.BusinessDate });
        builder.HasIndex(d => new { d.TenantId, d.ProductId, d.BranchId, d.BusinessDate });
    }
}
