/*
 * Holds the result of printing a document: a status, an optional mode and document name, the jobs
 * created, and any problems found.
 */
using System.Collections.Generic;
using System.Linq;
using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing.Documents;

public sealed record PrintDocumentOutcome(
    PrintDocumentStatus Status,
    string? Mode,
    string? DocumentName,
    IReadOnlyList<PrintJob> Jobs,
    IReadOnlyList<PrintDocumentProblem> Problems)
{
    /// <summary>
    /// Builds a status-only result with a null mode and name and empty job and problem lists.
    /// </summary>
    public static PrintDocumentOutcome Of(PrintDocumentStatus status)
        => new(status, Mode: null, DocumentName: null,
            Jobs: System.Array.Empty<PrintJob>(),
            Problems: System.Array.Empty<PrintDocumentProblem>());

    public int PlannedJobs { get; init; }

    /// <summary>
    /// True when any problem has the HostOffline kind.
    /// </summary>
    public bool HostOffline
        => Problems.Any(p => p.Kind == PrintDocumentProblemKind.HostOffline);
}
