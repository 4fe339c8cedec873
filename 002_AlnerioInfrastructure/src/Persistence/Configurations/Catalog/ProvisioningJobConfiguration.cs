/*
 * Maps provisioning jobs to provisioning_jobs, with a required status of up to 30 characters, a
 * retry counter defaulting to zero in the database and an unbounded text column for the last
 * error.
 */
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Persistence.Configurations.Catalog;

public class ProvisioningJobConfiguration : IEntityTypeConfiguration<ProvisioningJob>
{
    public void Configure(EntityTypeBuilder<ProvisioningJob> builder)
    {
        builder.ToTable("provisioning_jobs");
        builder.HasKey(pj => pj.Id);

        builder.Property(pj => pj.TenantId).IsRequired();
        builder.Property(pj => pj.Status).IsRequired().HasMaxLength(30);
        builder.Property(pj => pj.RetryCount).IsRequired().HasDefaultValue(0);
        builder.Property(pj => pj.LastError).HasColumnType("text");
        builder.Property(pj => pj.RequestedAt).IsRequired();
        builder.Property(pj => pj.StartedAt);
        builder.Property(pj => pj.CompletedAt);

        // Status comes first in the index, so it serves lookups that filter by Status and then
        // order or range by RequestedAt.
        builder.HasIndex(pj => new { pj.Status, pj.RequestedAt });
    }
}
