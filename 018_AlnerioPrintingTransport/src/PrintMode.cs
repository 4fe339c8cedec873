namespace Alnerio.Printing.Transport;

/// <summary>How a printer is driven.</summary>
public enum PrintMode
{
    /// <summary>ESC/POS bytes written RAW to the printer's queue.</summary>
    Raw = 0,
    /// <summary>A rendered picture printed through the queue's driver.</summary>
    Driver = 1,
    /// <summary>ESC/POS and PNG saved to a folder instead of printing.</summary>
    File = 2,
    /// <summary>Printed by the client itself; never goes through a queue here.</summary>
    Local = 3,
}
