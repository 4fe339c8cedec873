using Alnerio.Devices.Abstractions;

namespace Alnerio.Application.Printing;

/// Works out where a printer whose host id no longer addresses anything belongs.
public static class PrinterHostUpgrader
{
    /// True when <paramref name="hostId"/> is neither the server's host nor a terminal's.
    public static bool IsOrphanHost(string hostId)
        => DeviceHostIds.ForPrinter(hostId) != DeviceHostIds.Server
           && !DeviceHostIds.IsTerminal(hostId, out _);

    /// The host the printer belongs on, or <c>null</c> when its id is fine: the server for an
    /// orphan, the terminal's own id for a terminal-scoped id not in that form.
    public static string? RewriteOf(string hostId)
    {
        // A terminal-scoped id is compared with its canonical form. The rewrite is returned only
        // when the two differ, so running this again on a rewritten id returns null.
        if (DeviceHostIds.IsTerminal(hostId, out var terminalId))
        {
            var whole = DeviceHostIds.ForTerminal(terminalId);
            return hostId == whole ? null : whole;
        }

        // An id that is neither terminal nor orphan is left as it is.
        return IsOrphanHost(hostId) ? DeviceHostIds.Server : null;
    }
}
