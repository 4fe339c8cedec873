/*
 * Maps KdsStation to kds_stations. Timing, display and alert settings are stored as JSON text,
 * with database defaults for inserts that leave them unset.
 */
using Alnerio.Domain.KDS.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

public class KdsStationConfiguration : IEntityTypeConfiguration<KdsStation>
{
    public void Configure(EntityTypeBuilder<KdsStation> builder)
    {
        builder.ToTable("kds_stations");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.TenantId).IsRequired();
        builder.Property(e => e.BranchId).IsRequired();
        builder.Property(e => e.Name).IsRequired().HasMaxLength(200);
        builder.Property(e => e.NameAr).IsRequired().HasMaxLength(200);
        // The default JSON is written only when EF sends no value, which happens when the property
        // is null on insert.
        builder.Property(e => e.TimingThresholds).IsRequired()
               .HasDefaultValue("{\"warningMinutes\":5,\"criticalMinutes\":10}")
               .HasColumnType("TEXT");
        builder.Property(e => e.DisplayConfig).IsRequired()
               .HasDefaultValue("{}")
               .HasColumnType("TEXT");
        builder.Property(e => e.AlertConfig).IsRequired()
               .HasDefaultValue("{\"soundEnabled\":true}")
               .HasColumnType("TEXT");
        builder.Property(e => e.AutoBumpMinutes).IsRequired(false);

        // Indexes stations by branch and SortOrder. Rows where IsActive is not true are left out,
        // so the index serves ordered listings of a branch's active stations.
        builder.HasIndex(e => new { e.BranchId, e.SortOrder })
               .HasFilter("\"IsActive\" = true");
    }
}
