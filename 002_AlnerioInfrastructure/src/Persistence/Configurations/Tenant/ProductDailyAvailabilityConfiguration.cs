/*
 * Maps daily availability settings for each product and branch: the Policy and OverSell modes and
 * a reset quantity. Check constraints restrict each mode to two values. A unique index allows one
 * settings row per tenant, product and branch. A restricting foreign key blocks deleting a product
 * that still has settings.
 */
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.DailyAvailability;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

public class ProductDailyAvailabilityConfiguration : IEntityTypeConfiguration<ProductDailyAvailability>
{
    public void Configure(EntityTypeBuilder<ProductDailyAvailability> builder)
    {
        builder.ToTable("product_daily_availability", t =>
        {
            t.HasCheckConstraint(
                "CK_product_daily_availability_Policy",
                "\"Policy\" IN ('Reset', 'CarryOver')");
            t.HasCheckConstraint(
                "CK_product_daily_availability_OverSell",
                "\"OverSell\" IN ('Block', 'Warn')");
        });

        builder.HasKey(a => a.Id);
        builder.Property(a => a.Id).ValueGeneratedNever();

        builder.Property(a => a.TenantId).IsRequired();
        builder.Property(a => a.Policy).IsRequired().HasMaxLength(20);
        builder.Property(a => a.OverSell).IsRequired().HasMaxLength(20);
        builder.Property(a => a.ResetQuantity).HasPrecision(18, 4);

        builder.HasOne<Product>()
            .WithMany()
            .HasForeignKey(a => a.ProductId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(a => new { a.TenantId, a.ProductId, a.BranchId })
            .IsUnique();
        // This index serves listing every settings row of one branch within a tenant.
        builder.HasIndex(a => new { a.TenantId, a.BranchId });
    }
}
