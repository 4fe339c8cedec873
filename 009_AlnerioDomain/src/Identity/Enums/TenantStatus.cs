namespace Alnerio.Domain.Identity.Enums;

/// <summary>Lifecycle state of a tenant, stored as a string.</summary>
public enum TenantStatus
{
    /// <summary>Created; its database is being provisioned (migrate + seed).</summary>
    Provisioning,

    /// <summary>Database provisioning failed; the owner can retry it.</summary>
    ProvisioningFailed,

    /// <summary>The initial release has run and the tenant is ready to operate.</summary>
    Ready,

    /// <summary>Disabled by the root operator; access is revoked.</summary>
    Suspended
}
