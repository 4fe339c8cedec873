/*
 * Records one print problem: its kind, an optional target id, a printer and detail text.
 */
using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing.Documents;

public sealed record PrintDocumentProblem(
    PrintDocumentProblemKind Kind,
    System.Guid? TargetId,
    Printer? Printer,
    string? Detail);
