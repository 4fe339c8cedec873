using System;

namespace Alnerio.Devices.Abstractions;

/// <summary>Base type for device commands.</summary>
/// <param name="DeviceId">Printer id.</param>
/// <param name="Connection">How the device is connected.</param>
/// <param name="ConnectionTarget">IP:port, USB name or LPT device path.</param>
public abstract record DeviceCommand(Guid DeviceId, DeviceConnectionKind Connection, string? ConnectionTarget)
{
    /// <summary>
    /// Declared as init-only properties outside the positional parameters, so derived records need
    /// not pass them and callers set them with an object initializer.
    /// </summary>
    public string? JobId { get; init; }
    /// <summary>
    /// Nullable: a command built without an initializer carries no attempt token.
    /// </summary>
    public Guid? AttemptToken { get; init; }
}

/// <summary>Raw ESC/POS bytes to send to the device.</summary>
/// <param name="OpenDrawerAfter">If true, the cash drawer is opened after sending print data.</param>
public sealed record PrintJobCommand(Guid DeviceId, DeviceConnectionKind Connection, string? ConnectionTarget, byte[] EscPosBytes, bool OpenDrawerAfter)
    : DeviceCommand(DeviceId, Connection, ConnectionTarget);

/// <summary>PNG image sent via the Windows driver (GDI).</summary>
public sealed record DriverPrintCommand(Guid DeviceId, DeviceConnectionKind Connection, string? ConnectionTarget, byte[] PngBytes, int PaperWidthMm, bool OpenDrawerAfter)
    : DeviceCommand(DeviceId, Connection, ConnectionTarget);

/// <summary>Save file only. No print.</summary>
public sealed record FileSaveCommand(Guid DeviceId, DeviceConnectionKind Connection, string? ConnectionTarget, byte[] EscPosBytes, byte[] PngBytes, int PaperWidthMm)
    : DeviceCommand(DeviceId, Connection, ConnectionTarget);

/// <summary>Pulse cash drawer only (ESC p).</summary>
public sealed record DrawerPulseCommand(Guid DeviceId, DeviceConnectionKind Connection, string? ConnectionTarget)
    : DeviceCommand(DeviceId, Connection, ConnectionTarget);

/// <summary>Result of executing a DeviceCommand.</summary>
public sealed record DeviceExecuteResult(bool Success, int ElapsedMs = 0, string? ErrorCode = null, string? ErrorDetail = null);
