using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// What a print document is planned against: the ticket's tenant, branch, department, type and
/// till, and the lines to print (every line of the ticket, or one send's new lines).
/// </summary>
public sealed record PrintPlanInput(
    Guid TenantId,
    Guid BranchId,
    Guid? DepartmentId,
    Guid TicketTypeId,
    Guid? TerminalId,
    IReadOnlyList<PrintPlanLine> Lines,
    Guid? TicketId = null);

/// <summary>One line handed to the planner; the category, when known, saves a product lookup.</summary>
public sealed record PrintPlanLine(Guid Id, Guid? ProductId, Guid? CategoryId = null);

/// <summary>
/// One planned job: the printer a target resolved to (and the printer it was moved from), the
/// template, the lines it prints, and whether its host is away.
/// </summary>
public sealed record PlannedPrintJob(
    PrintDocumentTarget FirstTarget,
    Printer Printer,
    Printer? MovedFrom,
    PrintTemplate? Template,
    NewLinesKind? Kind,
    IReadOnlyList<Guid> LineIds,
    PrintPlanPrinterSource Source,
    bool HostAway,
    bool TemplateNamed)
{
    /// <summary>The copies the target asks for.</summary>
    public int Copies => FirstTarget.Copies;

    /// <summary>The job's dispatch priority: 0 for a document's job (1 is a dead-job alert's).</summary>
    public int Priority { get; init; }

    /// <summary>The host that prints the job: the printer's own host, or the server.</summary>
    public string HostId => Alnerio.Devices.Abstractions.DeviceHostIds.ForPrinter(Printer.HostId);
}

/// <summary>A target that produced no job, and why.</summary>
public sealed record PrintPlanSkip(
    Guid TargetId,
    PrintPlanSkipReason Reason,
    Guid? PrinterId = null,
    string? PrinterName = null);
