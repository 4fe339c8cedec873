/*
 * Positional records that carry request bodies for updating printers, print job statuses and
 * templates, and for duplicating, previewing and test-printing templates.
 */
namespace Alnerio.Api.Endpoints;

/// <summary>
/// IsDefault and DrawerKickPolicy are nullable and default to null, so callers may leave them out.
/// </summary>
public record UpdatePrinterRequest(
    string Name,
    string DisplayNameAr,
    string DisplayNameEn,
    string PrinterType,
    int PaperWidth,
    bool HasCutter,
    bool HasCashDrawer,
    string? HostId,
    string ConnectionKind,
    string? ConnectionTarget,
    string PrintMode,
    bool IsActive,
    bool? IsDefault = null,
    string? DrawerKickPolicy = null);

public record UpdatePrintJobStatusRequest(
    string Status,
    string? ErrorMessage = null);

public record UpdateTemplateRequest(
    string Name,
    string Content,
    int PaperWidth);

public record DuplicateTemplateRequest(string Name);

/// <summary>
/// PrinterId defaults to null, so a preview can be asked for without naming a printer.
/// </summary>
public record PreviewTemplateRequest(
    string Content,
    int PaperWidth,
    Guid? PrinterId = null);

public record TestPrintTemplateRequest(
    Guid PrinterId,
    string Content);
