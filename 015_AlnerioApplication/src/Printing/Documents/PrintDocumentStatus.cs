/*
 * Outcomes of a print document request, from Ran to Failed.
 */
namespace Alnerio.Application.Printing.Documents;

public enum PrintDocumentStatus
{
    Ran,
    PrintingDisabled,
    DocumentNotFound,
    TicketNotFound,
    NeedsConfirmation,
    Failed,
}
