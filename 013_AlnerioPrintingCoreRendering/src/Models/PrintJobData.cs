using Alnerio.Printing.Transport;

namespace Alnerio.Printing.Core.Models;

/// <summary>
/// One print job as the processor renders and sends it. <paramref name="HasCashDrawer"/> says
/// whether this job kicks the drawer; <paramref name="PrinterName"/> is the queue (or, in File
/// mode, the folder name).
/// </summary>
public record PrintJobData(
    Guid JobId,
    string TemplateContent,
    string DataJson,
    string PrinterName,
    int PaperWidth,
    bool HasCutter,
    bool HasCashDrawer,
    PrintMode PrintMode);

/// <summary>How a print went; <see cref="ErrorCode"/> carries the transport's refusal code.</summary>
public record PrintResult(bool Success, string? ErrorMessage = null)
{
    public string? ErrorCode { get; init; }
}
