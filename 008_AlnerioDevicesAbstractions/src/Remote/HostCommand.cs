/*
 * Flat wire form of a device command; Kind decides which payload fields matter, others stay null
 * or zero.
 */
namespace Alnerio.Devices.Abstractions.Remote;

public sealed record HostCommand(
    Guid CorrelationId,
    string Kind,
    Guid DeviceId,
    DeviceConnectionKind Connection,
    string ConnectionTarget,
    byte[]? EscPosBytes,
    byte[]? PngBytes,
    int PaperWidthMm,
    bool OpenDrawerAfter,
    string? JobId = null);
