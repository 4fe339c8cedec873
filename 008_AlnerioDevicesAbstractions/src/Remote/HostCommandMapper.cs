/*
 * Converts between typed device commands and the flat HostCommand record in both directions, using
 * four Kind strings: Print, DriverPrint, FileSave and DrawerPulse. FromCommand tags each command
 * with a caller-given correlation id and fills only the fields its kind uses; ToCommand rebuilds
 * the typed command from those fields. The Kind strings in the two switches must match exactly, or
 * a command sent one way cannot be read back. A type or kind with no mapping throws
 * NotSupportedException.
 */
namespace Alnerio.Devices.Abstractions.Remote;

public static class HostCommandMapper
{
    /// <summary>
    /// Print sends paper width 0, DriverPrint sends no EscPosBytes, FileSave carries both payloads
    /// but sends OpenDrawerAfter as false, and DrawerPulse sends no payload at all.
    /// </summary>
    public static HostCommand FromCommand(Guid correlationId, DeviceCommand command)
    {
        return command switch
        {
            PrintJobCommand print => new HostCommand(correlationId, "Print", print.DeviceId, print.Connection,
                print.ConnectionTarget, print.EscPosBytes, null, 0, print.OpenDrawerAfter, print.JobId),
            DriverPrintCommand driver => new HostCommand(correlationId, "DriverPrint", driver.DeviceId,
                driver.Connection, driver.ConnectionTarget, null, driver.PngBytes, driver.PaperWidthMm,
                driver.OpenDrawerAfter, driver.JobId),
            FileSaveCommand fileSave => new HostCommand(correlationId, "FileSave", fileSave.DeviceId,
                fileSave.Connection, fileSave.ConnectionTarget, fileSave.EscPosBytes, fileSave.PngBytes,
                fileSave.PaperWidthMm, false, fileSave.JobId),
            DrawerPulseCommand pulse => new HostCommand(correlationId, "DrawerPulse", pulse.DeviceId, pulse.Connection,
                pulse.ConnectionTarget, null, null, 0, false, pulse.JobId),
            _ => throw new NotSupportedException($"No wire form for {command.GetType().Name}.")
        };
    }

    /// <summary>
    /// A null payload becomes an empty array, so a Print arriving without EscPosBytes gets zero
    /// bytes rather than null. JobId is set through an initializer because the constructors here do
    /// not take it.
    /// </summary>
    public static DeviceCommand ToCommand(HostCommand c)
    {
        // The match is case-sensitive, so "print" falls to the throwing default.
        return c.Kind switch
        {
            "Print" => new PrintJobCommand(c.DeviceId, c.Connection, c.ConnectionTarget, c.EscPosBytes ?? [],
                c.OpenDrawerAfter) { JobId = c.JobId },
            "DriverPrint" => new DriverPrintCommand(c.DeviceId, c.Connection, c.ConnectionTarget, c.PngBytes ?? [],
                c.PaperWidthMm, c.OpenDrawerAfter) { JobId = c.JobId },
            "FileSave" => new FileSaveCommand(c.DeviceId, c.Connection, c.ConnectionTarget,
                c.EscPosBytes ?? [], c.PngBytes ?? [], c.PaperWidthMm) { JobId = c.JobId },
            "DrawerPulse" => new DrawerPulseCommand(c.DeviceId, c.Connection, c.ConnectionTarget) { JobId = c.JobId },
            _ => throw new NotSupportedException($"Unknown host command kind '{c.Kind}'.")
        };
    }
}
