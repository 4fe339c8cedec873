/*
 * Maps customer returns to the customer_returns table for EF Core. Check constraints limit status,
 * reason code and quantity, and the required columns and length limits shape the schema. A foreign
 * key ties each return to a store, and three indexes cover lookups scoped to a tenant. EF Core
 * calls Configure while building the model, so a change here reaches the database only through a
 * new migration.
 */
using Alnerio.Application.Procurement;
using Alnerio.Domain.Procurement.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

public class CustomerReturnConfiguration : IEntityTypeConfiguration<CustomerReturn>
{
    public void Configure(EntityTypeBuilder<CustomerReturn> builder)
    {
        // The constraint SQL wraps column names in double quotes so they match the PascalCase
        // columns exactly. Every allowed status fits the 30-character limit set below; the
        // longest, 'Processed', has nine characters.
        builder.ToTable("customer_returns", t =>
        {
            t.HasCheckConstraint(
                "CK_customer_returns_Status",
                "\"Status\" IN ('Pending', 'Approved', 'Processed', 'Rejected')");
            // The allowed reason codes are taken from ReturnReasonCodes.All when the model is
            // built, so editing that list changes the expected schema and needs a migration.
            t.HasCheckConstraint(
                "CK_customer_returns_ReasonCode",
                CheckConstraintSql.In("ReasonCode", ReturnReasonCodes.All));
            t.HasCheckConstraint(
                "CK_customer_returns_QuantityReturned",
                "\"QuantityReturned\" > 0");
        });

        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.TicketId).IsRequired();
        builder.Property(e => e.OrderLineId).IsRequired();
        builder.Property(e => e.InventoryItemId).IsRequired();
        builder.Property(e => e.BranchId).IsRequired();
        builder.Property(e => e.StoreId).IsRequired();

        // With Restrict, deleting a store that still has returns fails instead of removing those
        // returns.
        builder.HasOne<Alnerio.Domain.Inventory.Entities.Store>()
            .WithMany()
            .HasForeignKey(e => e.StoreId)
            .OnDelete(DeleteBehavior.Restrict);

        // Field access makes EF read and write the backing field directly, so setter logic is
        // skipped when rows are loaded. Precision 18,6 allows twelve integer digits and six
        // fractional digits.
        builder.Property(e => e.QuantityReturned).IsRequired().HasPrecision(18, 6).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.ReasonCode).IsRequired().HasMaxLength(50)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.Notes).HasMaxLength(1000);
        builder.Property(e => e.Status).IsRequired().HasMaxLength(30)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.IsRestockable).IsRequired();
        builder.Property(e => e.OriginalSerialNumber).HasMaxLength(200);
        builder.Property(e => e.OriginalBatchNumber).HasMaxLength(100);

        builder.Property(e => e.CreatedByUserId).IsRequired();
        builder.Property(e => e.CreatedAt).IsRequired()
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.ProcessedAt).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.ProcessedByUserId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.StockMovementId).UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.RefundMethod).HasMaxLength(50)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.RefundAmount).HasPrecision(18, 4)
            .UsePropertyAccessMode(PropertyAccessMode.Field);
        builder.Property(e => e.RmaRequestId).UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.HasIndex(e => new { e.TenantId, e.TicketId });
        // Rows are filtered by tenant and status, with CreatedAt used as a range or sort key.
        builder.HasIndex(e => new { e.TenantId, e.Status, e.CreatedAt });
        builder.HasIndex(e => new { e.TenantId, e.BranchId });
    }
}
