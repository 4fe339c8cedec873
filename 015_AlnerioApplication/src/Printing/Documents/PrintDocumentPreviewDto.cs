namespace Alnerio.Application.Printing.Documents;

/// <summary>A print document's plan, answered without firing it: one job row per copy, the
/// targets that produced no job, and the warnings.</summary>
public record PrintDocumentPreviewDto(
    Guid DocumentId,
    string Name,
    string Mode,
    int JobCount,
    IReadOnlyList<PrintDocumentPreviewJobDto> Jobs,
    IReadOnlyList<PrintDocumentPreviewSkipDto> Skips,
    IReadOnlyList<string> Warnings);

/// <summary>One copy of one planned job: the target, the printer and template it resolved to,
/// how, whether the printer is usable, and the lines it prints.</summary>
public record PrintDocumentPreviewJobDto(
    Guid TargetId,
    int SortOrder,
    Guid PrinterId,
    string PrinterName,
    Guid? TemplateId,
    string? TemplateName,
    string Kind,
    string Source,
    int Copies,
    int CopyNumber,
    Guid? MovedFromPrinterId,
    string? MovedFromPrinterName,
    string? UnusableReason,
    bool HostAway,
    Guid? ForwardPrinterId,
    string? ForwardPrinterName,
    IReadOnlyList<PrintDocumentPreviewLineDto> Lines);

/// <summary>A target that produced no job, and why.</summary>
public record PrintDocumentPreviewSkipDto(
    Guid TargetId,
    int SortOrder,
    string Reason,
    Guid? PrinterId,
    string? PrinterName);

/// <summary>One line as the preview shows it.</summary>
public record PrintDocumentPreviewLineDto(
    Guid Id,
    Guid? ProductId,
    Guid? CategoryId,
    string? NameAr,
    string? NameEn,
    decimal Quantity,
    string UnitCode);
