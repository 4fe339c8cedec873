using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// <see cref="DestructionLog"/> persistence mapping. Audit entity recording
/// destroyed stock, optionally linked to a pharmaceutical batch recall.
///
/// FK policy:
/// - <c>StockMovementId</c> → <c>Restrict</c> — preserves audit linkage to the
///   OUT movement logged at the same moment.
/// - <c>BatchStockId</c>    → <c>Restrict</c> — deletion of a
///   <c>BatchStock</c> row that has historical destruction records must fail.
/// - <c>StoreId</c>         → <c>Restrict</c>.
/// </summary>
public class DestructionLogConfiguration : IEntityTypeConfiguration<DestructionLog>
{
    public void Configure(EntityTypeBuilder<DestructionLog> builder)
    {
        builder.ToTable("destruction_log");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();

        // BatchStockId, InventoryItemId and BranchId carry no IsRequired, so their nullability
        // follows their CLR types.
        builder.Property(e => e.BatchStockId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.InventoryItemId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.BranchId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.StoreId).IsRequired();
        // Restrict means a store with destruction records cannot be deleted.
        builder.HasOne<Store>()
            .WithMany()
            .HasForeignKey(e => e.StoreId)
            .OnDelete(DeleteBehavior.Restrict);
        builder.Property(e => e.BatchNumber).IsRequired().HasMaxLength(100)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        // Precision (18, 6) keeps six decimal places, so fractional quantities such as 0.125 units
        // survive the round trip.
        builder.Property(e => e.QuantityDestroyed).HasPrecision(18, 6)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.DestructionMethod).IsRequired().HasMaxLength(200)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        // These length limits are enforced by the database, so longer input fails on save instead
        // of being truncated.
        builder.Property(e => e.Reason).IsRequired().HasMaxLength(1000)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        // Rows with no recall are left out of the recall index by its IS NOT NULL filter.
        builder.Property(e => e.BatchRecallId)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.DestroyedByUserId).UsePropertyAccessMode(PropertyAccessMode.Field);
        // A witness can be recorded as a free-text name, as a user id, or both; neither is
        // required here.
        builder.Property(e => e.WitnessName).HasMaxLength(200)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.WitnessUserId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.StockMovementId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.DestroyedAt).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.Notes).HasMaxLength(2000)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        // TenantId + DestroyedAt — date-ordered audit listing scoped per tenant.
        builder.HasIndex(e => new { e.TenantId, e.DestroyedAt });

        // TenantId + BatchRecallId — recall-keyed aggregation lookups.
        builder.HasIndex(e => new { e.TenantId, e.BatchRecallId })
            .HasFilter("\"BatchRecallId\" IS NOT NULL")
            .HasDatabaseName("IX_destruction_log_BatchRecallId");

        // TenantId + InventoryItemId — per-item destruction history.
        builder.HasIndex(e => new { e.TenantId, e.InventoryItemId });

        // Restrict deletion of records that are still linked to destruction or movement history.
        builder.HasOne<BatchStock>()
            .WithMany()
            .HasForeignKey(e => e.BatchStockId)
            .OnDelete(DeleteBehavior.Restrict);

        // Restrict keeps the matching OUT stock movement from being deleted while this audit row
        // refers to it.
        builder.HasOne<StockMovement>()
            .WithMany()
            .HasForeignKey(e => e.StockMovementId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
