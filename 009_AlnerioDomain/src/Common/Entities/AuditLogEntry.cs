namespace Alnerio.Domain.Common.Entities;

using Alnerio.Domain.Common.Interfaces;

/// <summary>
/// A write-only entry in the global audit log (ADR-008 D2). Immutable
/// by convention; <see cref="Create"/> is the supported construction path.
/// </summary>
public class AuditLogEntry : ITenantScoped
{
    /// <summary>
    /// Timestamp falls back to UTC now and TenantId to Guid.Empty when omitted, so an entry without
    /// a tenant is stored under the empty Guid, not null.
    /// </summary>
    public static AuditLogEntry Create(
        Guid userId,
        string action,
        string payload,
        DateTime? timestamp = null,
        Guid? tenantId = null) => new()
    {
        UserId = userId,
        Action = action,
        Payload = payload,
        Timestamp = timestamp ?? DateTime.UtcNow,
        TenantId = tenantId ?? Guid.Empty,
    };

    /// <summary>
    /// Left at zero here; the store assigns it.
    /// </summary>
    public long Id { get; set; }
    /// <summary>The tenant this entry belongs to (ADR-008 D2 schema).</summary>
    public Guid TenantId { get; set; }
    public Guid UserId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}
