using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// Template type wins over destination, so a receipt template aimed at a printer is a slip, and an
/// unknown or inactive template falls back to the destination test.
/// </summary>
public static class PrintTargetKinds
{
    /// <summary>
    /// Classifies a new-lines target. Named template types map to kitchen or slip; any
    /// other target sent to a printer counts as kitchen, everything else as other.
    /// </summary>
    public static NewLinesKind KindOf(PrintDocumentTarget target, string? namedTemplateType) => namedTemplateType switch
    {
        "KitchenTicket" => NewLinesKind.Kitchen,
        "Receipt" => NewLinesKind.Slip,
        _ when target.Destination == "Printer" => NewLinesKind.Kitchen,
        _ => NewLinesKind.Other
    };

    /// <summary>
    /// The shape a rule target must have to derive a routing row: a category, with no
    /// department and no ticket type.
    /// </summary>
    public static bool IsRouteShaped(PrintDocumentTarget target) =>
        target.CategoryId is not null && target.DepartmentId is null && target.TicketTypeId is null;
}
