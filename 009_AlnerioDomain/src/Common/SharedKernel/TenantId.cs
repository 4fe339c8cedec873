namespace Alnerio.Domain.Common.SharedKernel;

/// <summary>Typed wrapper so a stray <c>Guid</c> can never be passed as a tenant ID.</summary>
public record TenantId(Guid Value)
{
    /// <summary>
    /// A fresh random id; it never returns an existing tenant.
    /// </summary>
    public static TenantId New() => new(Guid.NewGuid());
}
