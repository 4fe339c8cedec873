/*
 * Request bodies for print-document endpoints: updating a document with its targets, previewing it
 * with optional ticket context or lines, and setting a printer's fallback printer.
 */
using System.ComponentModel.DataAnnotations;
using Alnerio.Application.Printing.Documents;

namespace Alnerio.Api.Endpoints;

public record UpdatePrintDocumentRequest(
    string Name,
    string Mode,
    bool IsActive,
    List<PrintDocumentTargetInput> Targets,
    bool? OncePerSale = null);

/// <summary>
/// Every parameter defaults to null, so a client may send any subset of this context, or none.
/// </summary>
public record PreviewPrintDocumentRequest(
    Guid? TicketId = null,
    Guid? BranchId = null,
    Guid? DepartmentId = null,
    Guid? TicketTypeId = null,
    Guid? TerminalId = null,
    List<PrintDocumentPreviewLineInput>? Lines = null);

public record SetPrinterFallbackRequest(Guid? FallbackPrinterId);
