namespace Alnerio.Devices.Abstractions;

/// <summary>
/// A host that exposes hardware devices (e.g. the local Alnerio Device service, or a remote tenant host).
/// Implementations own their connection lifetime and remain usable until disposed.
/// </summary>
public interface IDeviceHost
{
    /// <summary>Host-stable identifier (e.g. PC name, TenantId, or installation id).</summary>
    string HostId { get; }

    /// <summary>
    /// Lists what the host can currently see; a device may disappear before a later test or
    /// execute.
    /// </summary>
    Task<IReadOnlyList<DiscoveredDevice>> EnumerateAsync(CancellationToken ct);
    Task<DeviceTestResult> TestAsync(DeviceTestRequest req, CancellationToken ct);
    /// <summary>
    /// Failures are reported in the result, for example with a host result code, so callers should
    /// inspect it.
    /// </summary>
    Task<DeviceExecuteResult> ExecuteAsync(DeviceCommand cmd, CancellationToken ct);
}
