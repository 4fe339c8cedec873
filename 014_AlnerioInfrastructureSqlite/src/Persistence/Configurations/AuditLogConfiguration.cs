/*
 * Maps audit log entries to the audit_log table through EF Core's fluent configuration, marking
 * each configured column required and adding indexes that all start with TenantId.
 */
using Alnerio.Domain.Common.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Configurations;

public class AuditLogConfiguration : IEntityTypeConfiguration<AuditLogEntry>
{
    public void Configure(EntityTypeBuilder<AuditLogEntry> builder)
    {
        builder.ToTable("audit_log");

        builder.HasKey(a => a.Id);

        builder.Property(a => a.TenantId)
            .IsRequired();

        builder.Property(a => a.UserId)
            .IsRequired();

        builder.Property(a => a.Action)
            .IsRequired()
            .HasMaxLength(256);

        // TEXT is the column type and no length cap is set, unlike Action's 256.
        builder.Property(a => a.Payload)
            .IsRequired()
            .HasColumnType("TEXT");

        builder.Property(a => a.Timestamp)
            .IsRequired();

        builder.HasIndex(a => a.TenantId);
        // The composite indexes lead with TenantId, so per-tenant queries can also narrow or sort
        // by Timestamp or UserId.
        builder.HasIndex(a => new { a.TenantId, a.Timestamp });
        builder.HasIndex(a => new { a.TenantId, a.UserId });
    }
}
