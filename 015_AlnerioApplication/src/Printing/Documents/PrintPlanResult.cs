/*
 * Immutable records hold a print plan's outcome: jobs, problems, skips and the ticket type they
 * concern.
 */
namespace Alnerio.Application.Printing.Documents;

public sealed record PrintPlanTicketType(
    string NameAr,
    string NameEn,
    string Code,
    string? Color,
    Guid? DefaultPrintTemplateId);

/// <summary>
/// Usability is optional and defaults to null.
/// </summary>
public sealed record PrintPlan(
    IReadOnlyList<PlannedPrintJob> Jobs,
    IReadOnlyList<PrintDocumentProblem> Problems,
    IReadOnlyList<PrintPlanSkip> Skips,
    PrintPlanTicketType TicketType,
    PrinterUsability.DiscoveredTargets? Usability = null);
