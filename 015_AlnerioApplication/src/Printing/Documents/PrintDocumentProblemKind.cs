/*
 * Eight problem kinds a print document run can report.
 */
namespace Alnerio.Application.Printing.Documents;

public enum PrintDocumentProblemKind
{
    NoPrinter,
    NoTemplate,
    HostOffline,
    Failed,
    MovedToFallback,
    DepartmentPrinterUnavailable,
    PrinterSwitchedOff,
    StartNotRecorded,
}
