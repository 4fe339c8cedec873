namespace Alnerio.Devices.Abstractions;

/// <summary>
/// An <see cref="IDeviceHost"/> bound to a specific tenant — e.g. a remote host whose connection
/// belongs to a tenant's enrolled fleet. Lets the backend surface a per-tenant device view to that
/// tenant while leaving other tenants' callers unable to see or drive it.
/// </summary>
public interface ITenantBoundDeviceHost : IDeviceHost
{
    /// <summary>The id of the tenant whose fleet this host belongs to.</summary>
    Guid TenantId { get; }
}
