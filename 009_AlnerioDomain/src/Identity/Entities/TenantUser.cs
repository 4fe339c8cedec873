/*
 * Records that a global user belongs to a tenant, with a membership role and a default-tenant
 * flag. Create sets every field from its arguments, stamps CreatedAt in UTC, and leaves the flag
 * false unless asked.
 */
using Alnerio.Domain.Identity.Enums;

namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// Membership of a global user in a tenant — platform DB (join table).
/// </summary>
public class TenantUser
{
    public Guid UserId { get; set; }
    public Guid TenantId { get; set; }
    /// <summary>
    /// Member applies only when the parameterless constructor is used; Create always sets the role
    /// it is given.
    /// </summary>
    public TenantUserRole Role { get; set; } = TenantUserRole.Member;
    public bool IsDefaultTenant { get; set; }
    public DateTime CreatedAt { get; set; }

    public TenantUser() { }

    public static TenantUser Create(
        Guid userId,
        Guid tenantId,
        TenantUserRole role,
        bool isDefaultTenant = false)
        => new()
        {
            UserId = userId,
            TenantId = tenantId,
            Role = role,
            IsDefaultTenant = isDefaultTenant,
            CreatedAt = DateTime.UtcNow
        };
}
