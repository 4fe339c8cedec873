/*
 * Immutable records carrying printer, routing and template data; only the routing record uses the
 * domain PrintFormat enum, while printer and template kinds are plain strings.
 */
using Alnerio.Domain.Printing.Enums;

namespace Alnerio.Application.Printing.DTOs;

public record PrinterRoutingDto(Guid Id, Guid PrinterId, Guid CategoryId, PrintFormat PrintFormat);

/// <summary>
/// The trailing optional parameters default to a usable printer with no fallback and the
/// "CashSales" drawer policy, so callers may omit them.
/// </summary>
public record PrinterDto(Guid Id, Guid BranchId, string Name, string DisplayNameAr, string DisplayNameEn,
    string PrinterType, int PaperWidth, bool HasCutter, bool HasCashDrawer,
    string HostId, string ConnectionKind, string ConnectionTarget, string PrintMode,
    bool IsDefault, bool IsActive,
    bool IsUnusable = false, string? UnusableReason = null,
    Guid? FallbackPrinterId = null,
    string DrawerKickPolicy = "CashSales");

public record PrintTemplateDto(Guid Id, string Name, string TemplateType, string Content, int PaperWidth, bool IsDefault, bool IsActive);
