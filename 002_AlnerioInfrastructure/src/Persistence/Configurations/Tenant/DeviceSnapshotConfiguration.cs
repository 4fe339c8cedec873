using Alnerio.Domain.Devices.Snapshots;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

/// <summary>
/// Per-host inventory snapshot table. Unique on (TenantId, HostId) so an
/// agent always overwrites its own row. JSON columns are stored as
/// serialized text with no per-property indexing.
/// </summary>
public sealed class DeviceSnapshotConfiguration : IEntityTypeConfiguration<DeviceSnapshot>
{
    public void Configure(EntityTypeBuilder<DeviceSnapshot> b)
    {
        b.ToTable("device_snapshots");
        b.HasKey(s => s.Id);

        // HostId is capped at 64 characters and is half of the unique (TenantId, HostId) key.
        b.Property(s => s.HostId).IsRequired().HasMaxLength(64);
        // DiscoveredJson has no column type set, so it maps to plain text, not jsonb.
        b.Property(s => s.DiscoveredJson).IsRequired();
        b.Property(s => s.AgentPlatform).HasMaxLength(20);
        b.Property(s => s.AgentVersion).HasMaxLength(40);

        // A second insert for the same host violates this index, so writers must update the
        // existing row.
        b.HasIndex(s => new { s.TenantId, s.HostId }).IsUnique();
    }
}
