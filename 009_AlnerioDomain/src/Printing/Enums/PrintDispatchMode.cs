/*
 * How a print job is sent: raw, through a driver, or to a file.
 */
namespace Alnerio.Domain.Printing.Enums;

public enum PrintDispatchMode
{
    Raw = 0,
    Driver = 1,
    File = 2,
}
