/*
 * Maps the customer return entity to the customer_returns table for EF Core, which calls Configure
 * once while building the model; each fluent call sets a column rule, a field-access rule or an
 * index. Tenant, ticket, order line, item, branch, store, creator, quantity, reason, status,
 * restock flag and creation time are non-nullable. Notes, processing, stock movement, refund and
 * RMA values have no IsRequired call, so their nullability follows their CLR types.
 */
using Alnerio.Domain.Procurement.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

public class CustomerReturnConfiguration : IEntityTypeConfiguration<CustomerReturn>
{
    public void Configure(EntityTypeBuilder<CustomerReturn> builder)
    {
        builder.ToTable("customer_returns");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId)
            .IsRequired();

        builder.Property(e => e.TicketId)
            .IsRequired();

        builder.Property(e => e.OrderLineId)
            .IsRequired();

        builder.Property(e => e.InventoryItemId)
            .IsRequired();

        builder.Property(e => e.BranchId)
            .IsRequired();

        builder.Property(e => e.StoreId)
            .IsRequired();

        // PropertyAccessMode.Field makes EF read and write the backing field instead of the
        // property, so loading a row skips any setter logic; every property configured this way
        // below behaves the same.
        builder.Property(e => e.QuantityReturned)
            .IsRequired()
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.ReasonCode)
            .IsRequired()
            .HasMaxLength(50)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.Notes)
            .HasMaxLength(1000);

        builder.Property(e => e.Status)
            .IsRequired()
            .HasMaxLength(30)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.IsRestockable)
            .IsRequired();

        builder.Property(e => e.OriginalSerialNumber)
            .HasMaxLength(200);

        builder.Property(e => e.OriginalBatchNumber)
            .HasMaxLength(100);

        builder.Property(e => e.CreatedByUserId)
            .IsRequired();

        builder.Property(e => e.CreatedAt)
            .IsRequired()
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.ProcessedAt)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.ProcessedByUserId)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.StockMovementId)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.RefundMethod)
            .HasMaxLength(50)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.RefundAmount)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        builder.Property(e => e.RmaRequestId)
            .UsePropertyAccessMode(PropertyAccessMode.Field);

        // None of the three indexes is unique, so one ticket may have several returns. TenantId
        // leads each index, so tenant-scoped lookups by ticket, by status ordered by CreatedAt, or
        // by branch can use them.
        builder.HasIndex(e => new { e.TenantId, e.TicketId });

        builder.HasIndex(e => new { e.TenantId, e.Status, e.CreatedAt });

        builder.HasIndex(e => new { e.TenantId, e.BranchId });
    }
}
