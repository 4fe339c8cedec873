using Alnerio.Application.Printing.DTOs;
using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing;

/// Shapes a <see cref="Printer"/> as a <see cref="PrinterDto"/>, including whether it can be used
/// and, if not, why.
public static class PrinterDtoMapping
{
    /// <summary>
    /// The same discovered targets are passed into every printer that is mapped, so each printer's
    /// usability is judged against one set of targets.
    /// </summary>
    public static PrinterDto ToDto(Printer p, PrinterUsability.DiscoveredTargets discovered)
    {
        // The reason answers why; the boolean is what callers branch on.
        var reason = PrinterUsability.ReasonFor(p, discovered);
        // IsUnusable and UnusableReason both come from a single reason value, so they always
        // agree: unusable exactly when there is a reason.
        return new PrinterDto(
            p.Id, p.BranchId, p.Name, p.DisplayNameAr, p.DisplayNameEn, p.PrinterType,
            p.PaperWidth, p.HasCutter, p.HasCashDrawer,
            HostId: p.HostId, ConnectionKind: p.ConnectionKind.ToString(),
            ConnectionTarget: p.ConnectionTarget,
            PrintMode: p.PrintMode.ToString(),
            IsDefault: p.IsDefault, IsActive: p.IsActive,
            IsUnusable: reason is not null, UnusableReason: reason,
            FallbackPrinterId: p.FallbackPrinterId,
            DrawerKickPolicy: p.DrawerKickPolicy);
    }
}
