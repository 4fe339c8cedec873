using System.Globalization;

namespace Alnerio.Application.Printing;

/// <summary>
/// The closed vocabulary of error codes a print job's <c>LastError</c> carries.
/// </summary>
public static class PrintJobErrorCodes
{
    /// <summary>The printer is switched off.</summary>
    public const string PrinterSwitchedOff = "PRINTER_SWITCHED_OFF";

    /// <summary>The printer is stuck, e.g. by a paper jam.</summary>
    public const string PrinterStuck = "PRINTER_STUCK";

    /// <summary>The job was superseded by another.</summary>
    public const string Superseded = "SUPERSEDED";

    /// <summary>The job failed its last allowed attempt.</summary>
    public const string RetriesExceeded = "RETRIES_EXCEEDED";

    /// <summary>The host did not answer in time.</summary>
    public const string HostTimeout = "HOST_TIMEOUT";

    /// <summary>The job may have printed, but it could not be confirmed.</summary>
    public const string MayHavePrinted = "MAY_HAVE_PRINTED";

    /// <summary>The printer's answer was lost.</summary>
    public const string LostAnswer = "LOST_ANSWER";

    /// <summary>Separates an error code from its readable detail.</summary>
    public const string DetailSeparator = " — ";

    /// <summary>Formats <c>KIND:argument</c> in the invariant culture.</summary>
    public static string With(string code, object argument)
        => string.Create(CultureInfo.InvariantCulture, $"{code}:{argument}");
}
