namespace Alnerio.Devices.Abstractions;

/// <summary>How a discovered device can be reached. Used by UIs to group/label discovered devices.</summary>
public enum DeviceConnectionKind
{
    /// <summary>
    /// UIs group discovered devices by this value.
    /// </summary>
    UsbPort,
    NetworkIp,
    Serial,

    // The value travels as a number over SignalR and is stored as an integer, so the names
    // callers use elsewhere are aliases of the members above; only None is a value of its own.
    Usb = UsbPort,
    Network = NetworkIp,
    Bus = Serial,
    /// <summary>No connection configured yet (a seeded printer with an empty target).</summary>
    None = 3
}
