/*
 * Tenant lifecycle states with explicit numbers, from registration through provisioning to
 * deletion.
 */
namespace Alnerio.Domain.Identity.Enums;

public enum TenantStatus
{
    Registered = 0,
    Provisioning = 1,
    ProvisioningFailed = 2,
    FailedPermanently = 3,
    Active = 4,
    Suspended = 5,
    Deleted = 6,
}
