using Alnerio.Application.Devices.Services;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing.Dispatch;

public static class PrintFallbackMover
{
    private static bool HostIsHere(Printer printer, IDeviceHostRegistry hosts)
    {
        var key = DeviceHostIds.ForPrinter(printer.HostId);
        // A printer whose host key is "server" counts as present without consulting the registry;
        // any other key needs a registered host.
        return key == "server" || hosts.Get(key) != null;
    }
}
