/*
 * Maps audit log entries onto the audit_log table for Entity Framework Core, which calls Configure
 * while it builds the model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Alnerio.Domain.Common.Entities;

namespace Alnerio.Infrastructure.Persistence.Configurations.Tenant;

public class AuditLogConfiguration : IEntityTypeConfiguration<AuditLogEntry>
{
    public void Configure(EntityTypeBuilder<AuditLogEntry> builder)
    {
        builder.ToTable("audit_log");

        builder.HasKey(a => a.Id);
        // GENERATED ALWAYS identity: PostgreSQL assigns the Id on insert and rejects an
        // application-supplied value unless the insert explicitly overrides it.
        builder.Property(a => a.Id).UseIdentityAlwaysColumn();

        builder.Property(a => a.TenantId).IsRequired();
        builder.Property(a => a.UserId).IsRequired();
        builder.Property(a => a.Action).IsRequired().HasMaxLength(256);
        builder.Property(a => a.Payload).HasColumnType("jsonb").IsRequired();
        builder.Property(a => a.Timestamp).IsRequired();

        builder.HasIndex(a => a.TenantId);
        // These composite indexes lead with TenantId, so per-tenant queries that filter or order
        // by time or by user can use them.
        builder.HasIndex(a => new { a.TenantId, a.Timestamp });
        builder.HasIndex(a => new { a.TenantId, a.UserId });
    }
}
