using System;

namespace Alnerio.Application.Printing.DTOs;

/// <summary>
/// DTO for publishing print jobs to a queue.
/// </summary>
public record PrintJobMessage(
    Guid PrintJobId,
    string TemplateContent,
    string DataJson,
    string PrinterName,
    int PaperWidthMm,
    bool HasCutter,
    bool HasCashDrawer);
