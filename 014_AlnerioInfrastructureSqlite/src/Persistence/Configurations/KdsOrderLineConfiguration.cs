/*
 * Maps KdsOrderLine to kds_order_lines. Quantity is stored as an INTEGER through the shared
 * Monetary decimal-to-long converter, and modifier and customization JSON is kept in TEXT columns.
 */
using System.Text.Json;
using Alnerio.Domain.KDS.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

public class KdsOrderLineConfiguration : IEntityTypeConfiguration<KdsOrderLine>
{
    public void Configure(EntityTypeBuilder<KdsOrderLine> builder)
    {
        builder.ToTable("kds_order_lines");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.KdsTicketId).IsRequired();
        builder.Property(e => e.ProductNameAr).IsRequired().HasMaxLength(300);
        builder.Property(e => e.ProductNameEn).HasMaxLength(300);
        builder.Property(e => e.Quantity)
            .HasConversion<long>(Converters.DecimalToLongConverter.Monetary)
            .HasColumnType("INTEGER");
        // If an insert leaves ModifiersJson unset, the database stores an empty JSON array.
        builder.Property(e => e.ModifiersJson).IsRequired().HasDefaultValue("[]").HasColumnType("TEXT");
        builder.Property(e => e.CustomizationsJson).HasColumnType("TEXT");
        // If UnitCode is unset on insert, it falls back to EA.
        builder.Property(e => e.UnitCode).IsRequired().HasMaxLength(8).HasDefaultValue("EA");
        builder.Property(e => e.Notes).HasMaxLength(500);
        builder.HasIndex(e => e.KdsTicketId);
        // The filter keeps lines without an OrderLineId out of this non-unique lookup index.
        builder.HasIndex(e => e.OrderLineId).HasFilter("\"OrderLineId\" IS NOT NULL");
    }
}
