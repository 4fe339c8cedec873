namespace Alnerio.Application.Printing.DTOs;

/// <summary>
/// A print job's display shape, composed for the UI — a join `PrintJob × Ticket/Payment × Printer/Terminal`, projected in
/// the query (AsNoTracking) and mapped to the DTO in the handler. `TicketDisplayNumber` is `null` for a job that isn't a
/// numbered document — a legacy status-only check (pre-Issuance), or a generated document that merely printed on a ticket
/// printer.
/// </summary>
public record PrintJobDto(
    Guid Id,
    Guid BranchId,
    Guid PrinterId,                 // the printer the job was targeting at enqueue time
    Guid? TemplateId,
    Guid? TicketId,
    string? TerminalId,
    string Status,                  // pending | retrying | printing | printed | failed | abandoned
    string? ErrorMessage,
    int RetryCount,
    int Priority,
    DateTime CreatedAt,
    DateTime? SentAt,
    DateTime? CompletedAt,
    string? TicketDisplayNumber = null,   // the human, "factura"-style number — the subject of a NUMBERED document
    Guid? OriginTerminalId = null,
    string? OriginTerminalName = null,
    Guid? MovedFromPrinterId = null,      // where the operator moved this copy away from — it shows this success's who/where
    string? MovedFromPrinterName = null,
    string? DocumentName = null,          // the issuance's human label ("Factura", "Resumen", "Recibo Reservación…")
    int CopyNumber = 1,
    Guid? IssuanceId = null,              // the job's own identity, straight off the row — for the grouping comparer, so
                                          //   it never has to recover it from a reference-shaped Id
    string? IssuanceKind = null,          // Invoice / Receipt / ProFormaInvoice — what the issuance is, for grouping and
                                          //   reading (the kind is state on the row, never parsed back out of the Ids)
    bool Superseded = false,              // an invoice corrected by a nota de crédito — still a document, still named
    bool DeliveryUncertain = false);
