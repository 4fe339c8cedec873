using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Issuance;

// ═══════════════════════════════════════════════════
// ReceiptPrintingSettings — auto-print + kitchen-void-slip behaviour.
// ═══════════════════════════════════════════════════

/// <summary>
/// Tenant-scoped auto-print settings + kitchen-void-slip behaviour.
/// </summary>
public record ReceiptPrintingSettingsDto(
    bool AutoPrintRefundSlip,
    bool AutoPrintReturnSlip,
    int ConfirmPrintJobsAbove = 4,
    bool PrintKitchenVoidSlips = true);

public record GetReceiptPrintingSettingsQuery
    : IRequest<ReceiptPrintingSettingsDto>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

/// <summary>
/// Null optional keys mean "not supplied"; only ConfirmPrintJobsAbove is range-checked, and only
/// when present.
/// </summary>
public record SetReceiptPrintingSettingsCommand(
    bool AutoPrintRefundSlip,
    bool AutoPrintReturnSlip,
    int? ConfirmPrintJobsAbove = default,
    bool? PrintKitchenVoidSlips = default)
    : IRequest<ReceiptPrintingSettingsDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Writing the settings needs the same permission as reading them, and every change is audited.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

/// <summary>
/// Range guards for the optional numeric key: out-of-range values are
/// rejected, not clamped.
/// </summary>
public class SetReceiptPrintingSettingsCommandValidator
    : AbstractValidator<SetReceiptPrintingSettingsCommand>
{
    /// <summary>
    /// Bounds are inclusive: 0 and 50 pass, while -1 or 51 fail with SETTINGS_VALUE_OUT_OF_RANGE. A
    /// null value skips the rule entirely.
    /// </summary>
    public SetReceiptPrintingSettingsCommandValidator()
    {
        // Optional key — validated only when supplied.
        //   ConfirmPrintJobsAbove : 0 .. 50.
        RuleFor(x => x.ConfirmPrintJobsAbove)
            .InclusiveBetween(0, 50)
            .WithErrorCode("SETTINGS_VALUE_OUT_OF_RANGE")
            .When(x => x.ConfirmPrintJobsAbove.HasValue);
    }
}
