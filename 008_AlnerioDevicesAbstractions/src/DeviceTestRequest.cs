/*
 * Describes one device test by action and connection; PrintMode defaults to Raw.
 */
namespace Alnerio.Devices.Abstractions;

public sealed record DeviceTestRequest(
    Guid DeviceId,
    string DeviceType,
    string Action,
    DeviceConnectionKind Connection,
    string ConnectionTarget,
    string PrintMode = "Raw");
