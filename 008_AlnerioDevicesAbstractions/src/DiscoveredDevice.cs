/*
 * A found device: probed kind, connection, optional vendor and model, plus string hints.
 */
namespace Alnerio.Devices.Abstractions;

public sealed record DiscoveredDevice(
    string ProbedKind,
    DeviceConnectionKind Connection,
    string ConnectionTarget,
    string? VendorName,
    string? ModelName,
    IReadOnlyDictionary<string, string> Hints);
