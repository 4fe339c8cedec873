namespace Alnerio.Devices.Abstractions;

/// <summary>How a discovered device can be reached. Used by UIs to group/label discovered devices.</summary>
public enum DeviceConnectionKind
{
    /// <summary>
    /// UIs group discovered devices by this value.
    /// </summary>
    UsbPort,
    NetworkIp,
    Serial
}
