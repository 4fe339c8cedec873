namespace Alnerio.Devices.Abstractions.Remote;

/// <summary>Host → backend on connect. Identifies the host and lists devices it can see.</summary>
public sealed record HostHello(
    string MachineName,
    string Platform,
    string Version,
    IReadOnlyList<DiscoveredDevice> Discovered);

/// <summary>
/// Well-known host command kinds. The Host Service executes the matching local
/// I/O for each kind. String-typed (not enumized) so new kinds can be added
/// without a version-aware protocol bump on every install — the host already
/// supports each kind shipped in its released version.
/// </summary>
public static class HostCommandKinds
{
    /// <summary>
    /// Values are matched as exact strings, so renaming one breaks hosts already shipped with the
    /// old spelling.
    /// </summary>
    public const string Print = "Print"; // raw bytes; host writes to local printer
    public const string DriverPrint = "DriverPrint"; // document path; host invokes Windows print driver
    /// <summary>
    /// The host, not the caller, chooses the target folder; only the filename travels with the
    /// bytes.
    /// </summary>
    public const string FileSave = "FileSave"; // bytes + filename → host writes to Downloads/Alnerio/
    /// <summary>
    /// Goes through the local printer, so a drawer is only reachable where a printer is.
    /// </summary>
    public const string DrawerPulse = "DrawerPulse"; // ESC/POS pulse via local printer
}
