/*
 * Maps InventoryItem to inventory_items. Domain events are kept out of the table, and several
 * properties are read and written through their backing fields. Tenant-scoped indexes support
 * lookups and enforce uniqueness, and a row_version column guards against concurrent updates.
 * BaseUomId links each item to a UnitOfMeasurement, which cannot be deleted while an item
 * references it.
 */
using Alnerio.Domain.Inventory.Aggregates;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

/// <summary>
/// Configures the InventoryItem aggregate for SQLite EF Core mapping
/// </summary>
public class InventoryItemConfiguration : IEntityTypeConfiguration<InventoryItem>
{
    public void Configure(EntityTypeBuilder<InventoryItem> builder)
    {
        builder.ToTable("inventory_items");

        builder.HasKey(e => e.Id);

        builder.Ignore(e => e.DomainEvents);

        builder.Property(e => e.TenantId)
               .IsRequired();

        builder.Property(e => e.SKU)
               .HasMaxLength(100);

        builder.Property(e => e.NameAr)
               .IsRequired()
               .HasMaxLength(300);

        builder.Property(e => e.NameEn)
               .HasMaxLength(300);

        builder.Property(e => e.Barcode)
               .HasMaxLength(100);

        // With field access, EF sets and reads the backing field directly and skips any logic in
        // the property accessors when it loads or saves the entity.
        builder.Property(e => e.TrackingMode)
               .IsRequired()
               .HasMaxLength(50)
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.ItemType)
               .IsRequired()
               .HasMaxLength(50)
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        // If the value is null on insert, EF omits the column and the database stores
        // WeightedAverage.
        builder.Property(e => e.CostingMethod)
               .IsRequired()
               .HasMaxLength(50)
               .HasDefaultValue("WeightedAverage")
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.BaseUomId)
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.IsActive)
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.CreatedAt)
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.ModifiedAt)
               .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.ExpiryReminderDays);

        builder.Property(e => e.IsControlledSubstance)
               .HasDefaultValue(false);

        builder.Property(e => e.WarrantyPeriodMonths);

        builder.Property(e => e.StorageLocation)
               .HasMaxLength(200);

        builder.HasIndex(e => new { e.TenantId, e.IsActive });

        builder.HasIndex(e => new { e.TenantId, e.CategoryId });

        // Rows with a null SKU fall outside the index, so any number of items can have no SKU. Two
        // items in the same tenant that both use SKU A1 conflict, but other tenants may reuse it.
        builder.HasIndex(e => new { e.TenantId, e.SKU })
               .IsUnique()
               .HasFilter("\"SKU\" IS NOT NULL");

        // The same rule applies to Barcode.
        builder.HasIndex(e => new { e.TenantId, e.Barcode })
               .IsUnique()
               .HasFilter("\"Barcode\" IS NOT NULL");

        // SQLite does not support PostgreSQL xmin system columns.
        // Use a concurrency token column so EF Core detects concurrent updates.
        builder.Property(e => e.RowVersion)
               .HasColumnName("row_version")
               .HasColumnType("INTEGER")
               .HasDefaultValue(0u)
               .IsConcurrencyToken();

        // With Restrict, the database rejects deleting a unit of measurement that any item still
        // uses as its base unit.
        builder.HasOne<Alnerio.Domain.Inventory.Entities.UnitOfMeasurement>()
               .WithMany()
               .HasForeignKey(e => e.BaseUomId)
               .OnDelete(DeleteBehavior.Restrict);
    }
}
