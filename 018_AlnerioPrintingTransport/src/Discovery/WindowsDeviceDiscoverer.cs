/*
 * Lists the local printer queues from winspool at info level 2 and turns each PRINTER_INFO_2
 * record into a DiscoveredDevice, with its port, driver and an offline flag as string hints. It
 * uses the two-call EnumPrinters pattern: the first call learns the size, the second fills an
 * unmanaged buffer that is freed in a finally.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Alnerio.Devices.Abstractions;

namespace Alnerio.Printing.Transport.Discovery;

/// <summary>Lists the printer queues installed on this Windows machine.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsDeviceDiscoverer
{
    public static IReadOnlyList<DiscoveredDevice> Enumerate()
    {
        // The first call has no buffer, so it only reports the byte count in needed; zero means
        // there are no local queues, and the result is an empty list.
        WinSpool.EnumPrinters(WinSpool.PrinterEnumLocal, null, 2, IntPtr.Zero, 0, out var needed, out _);
        if (needed <= 0) return Array.Empty<DiscoveredDevice>();

        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!WinSpool.EnumPrinters(WinSpool.PrinterEnumLocal, null, 2, buffer, needed, out _, out var returned))
                return Array.Empty<DiscoveredDevice>();

            var size = Marshal.SizeOf<WinSpool.PrinterInfo2>();
            var devices = new List<DiscoveredDevice>(returned);
            for (var i = 0; i < returned; i++)
            {
                // Records lie back to back at the start of the buffer. Their strings are copied
                // into managed strings here, before the buffer is freed.
                var info = Marshal.PtrToStructure<WinSpool.PrinterInfo2>(buffer + i * size);
                var hints = new Dictionary<string, string>
                {
                    ["port"] = info.PortName ?? "",
                    ["driver"] = info.DriverName ?? "",
                    ["reachable"] = (info.Status & WinSpool.PrinterStatusOffline) == 0 ? "true" : "false",
                };
                // Every queue is reported as a UsbPort device, whatever its real port.
                devices.Add(new DiscoveredDevice("Printer", DeviceConnectionKind.UsbPort, info.PrinterName,
                    null, info.DriverName, hints));
            }
            return devices;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
