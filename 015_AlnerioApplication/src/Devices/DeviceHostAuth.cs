/*
 * Holds the policy name, claim names and values, and the one-hour lifetime shared by device-host
 * tokens, plus a check for the purpose claim.
 */
using System.Security.Claims;

namespace Alnerio.Application.Devices;

/// <summary>Device-host token contract.</summary>
public static class DeviceHostAuth
{
    public const string PolicyName = "DeviceHost";
    public const string PurposeClaim = "purpose";
    public const string PurposeValue = "device_host";
    public const string TenantClaim = "tenant_id";
    public const string HostIdClaim = "host_id";
    public const string BranchClaim = "branch_id";
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);
    /// <summary>
    /// A null principal yields false; otherwise the principal must carry the purpose claim with the
    /// device_host value.
    /// </summary>
    public static bool IsDeviceHost(ClaimsPrincipal user) => user is not null && user.HasClaim(PurposeClaim, PurposeValue);
}
