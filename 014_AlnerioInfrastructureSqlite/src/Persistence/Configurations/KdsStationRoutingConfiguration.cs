/*
 * Maps KdsStationRouting to kds_station_routing. Each rule is tied to a KdsStation, and deleting
 * the station deletes its rules. A station can have at most one rule per product and one per
 * category.
 */
using Alnerio.Domain.KDS.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

public class KdsStationRoutingConfiguration : IEntityTypeConfiguration<KdsStationRouting>
{
    public void Configure(EntityTypeBuilder<KdsStationRouting> builder)
    {
        builder.ToTable("kds_station_routing");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.StationId).IsRequired();

        builder.HasOne<KdsStation>()
               .WithMany()
               .HasForeignKey(e => e.StationId)
               .OnDelete(DeleteBehavior.Cascade);

        // Rows with a null ProductId are excluded, so category-only rules do not collide on this
        // index.
        builder.HasIndex(e => new { e.StationId, e.ProductId })
               .HasFilter("\"ProductId\" IS NOT NULL")
               .IsUnique();

        builder.HasIndex(e => new { e.StationId, e.CategoryId })
               .HasFilter("\"CategoryId\" IS NOT NULL")
               .IsUnique();
    }
}
