using Alnerio.Devices.Abstractions;

namespace Alnerio.Application.Devices.Services;

/// <summary>Tenant-scoped lookup. A bound host whose tenant differs is invisible, indistinguishable
/// from "no such host".</summary>
public static class DeviceHostRegistryExtensions
{
    public static IDeviceHost? GetForTenant(this IDeviceHostRegistry registry, string hostId, Guid tenantId)
    {
        var host = registry.Get(hostId);
        return Visible(host, tenantId) ? host : null;
    }

    public static IReadOnlyList<IDeviceHost> AllForTenant(this IDeviceHostRegistry registry, Guid tenantId)
        => registry.All().Where(h => Visible(h, tenantId)).ToList();

    /// <summary>
    /// Hosts not bound to a tenant are visible to every tenant.
    /// </summary>
    private static bool Visible(IDeviceHost? host, Guid tenantId)
        => host is not null && (host is not ITenantBoundDeviceHost bound || bound.TenantId == tenantId);
}

/// <summary>No-op revoker: nothing to revoke.</summary>
public sealed class NoOpDeviceHostRevoker : IDeviceHostRevoker
{
    public Task RevokeAsync(Guid tenantId, string hostId, CancellationToken ct) => Task.CompletedTask;
}
