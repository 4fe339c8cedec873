namespace Alnerio.Devices.Abstractions;

/// <summary>Well-known <c>ResultCode</c> values produced by the backend's <c>RemoteHostDevice</c> wrapper.</summary>
public static class DeviceHostResultCodes
{
    /// <summary>
    /// These codes are set by the backend wrapper, not by the device, so they describe host
    /// reachability rather than hardware state.
    /// </summary>
    public const string HostDisconnected = "HOST_DISCONNECTED";
    public const string HostTimeout = "HOST_TIMEOUT";
    public const string HostBusy = "HOST_BUSY";
}
