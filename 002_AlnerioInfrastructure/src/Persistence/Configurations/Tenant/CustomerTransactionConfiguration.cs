/*
 * Maps customer transactions to the customer_transactions table, with required identifying, type
 * and amount columns and a 500-character limit on notes. Amount and BalanceAfter get no precision
 * here, so the provider's default applies.
 */
using Alnerio.Domain.Customers.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

public class CustomerTransactionConfiguration : IEntityTypeConfiguration<CustomerTransaction>
{
    public void Configure(EntityTypeBuilder<CustomerTransaction> builder)
    {
        builder.ToTable("customer_transactions");
        builder.HasKey(t => t.Id);

        builder.Property(t => t.TenantId).IsRequired();
        builder.Property(t => t.CustomerId).IsRequired();
        builder.Property(t => t.Type).IsRequired();
        builder.Property(t => t.Amount).IsRequired();
        builder.Property(t => t.BalanceAfter).IsRequired();
        builder.Property(t => t.Notes).HasMaxLength(500);
        builder.Property(t => t.CreatedByUserId).IsRequired();
        builder.Property(t => t.BranchId).IsRequired();

        // This index serves one customer's transactions in CreatedAt order or within a date range;
        // ShiftId has its own index for lookups by shift.
        builder.HasIndex(t => new { t.CustomerId, t.CreatedAt });
        builder.HasIndex(t => t.ShiftId);
    }
}
