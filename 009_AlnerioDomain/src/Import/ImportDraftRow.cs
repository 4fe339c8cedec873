using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Import;

/// <summary>
/// One source-workbook row staged by an import draft.
/// <para>
/// Holds the workbook's raw values, how the parser read them, and the operator's resolution.
/// The operator EDITS these rows in place until every row is resolved, then commit realises the
/// draft. <c>Revision</c> is the concurrency enforcement: it advances on every applied edit, so a
/// stale client's edit finds a different revision in the row and is refused rather than silently
/// overwriting the newer write.
/// </para>
/// </summary>
public class ImportDraftRow : ITenantScoped
{
    public Guid Id { get; private set; }
    public Guid TenantId { get; set; }
    public Guid DraftId { get; private set; }

    /// <summary>Worksheet name, so a multi-sheet workbook round-trips and the source row's
    /// position is unambiguous.</summary>
    public string Sheet { get; private set; } = string.Empty;

    /// <summary>Zero-based position within the parsed feed — identifies the row on the wire and
    /// to the parser.</summary>
    public int SourceRow { get; private set; }

    /// <summary>The workbook's raw cell values as the client entered them, as a JSON object keyed
    /// by header: the client compares revision numbers and never interprets the cell, and raw is
    /// what lets the parser read a date or currency exactly as the file wrote it.</summary>
    public string CellsJson { get; private set; } = "{}";

    /// <summary>The operator's answers, keyed by the problem code each one answered. A value of
    /// <c>null</c> explicitly clears an answer, distinct from the key being absent on a partial
    /// edit.</summary>
    public string ResolutionJson { get; private set; } = "{}";

    public string Action { get; private set; } = "create";

    /// <summary>Lifecycle and validity in one: <c>problem</c> while anything the row needs is
    /// unanswered, <c>valid</c> once it is ready, <c>committed</c> once it was realised.</summary>
    public string Status { get; private set; } = "problem";

    /// <summary>Open problems as a JSON array, each with its code, severity, resolution kind, and
    /// the field the editor highlights.</summary>
    public string ProblemsJson { get; private set; } = "[]";

    /// <summary>Optimistic-concurrency counter and change cursor: advances on every applied edit.</summary>
    public int Revision { get; private set; }

    /// <summary>What commit did with this row, once it did — the outcome the report is built from.</summary>
    public string? OutcomeJson { get; private set; }

    private ImportDraftRow()
    {
    }

    /// <summary>
    /// A new row starts at Revision 1, Status "problem", Action "create", and empty JSON objects or
    /// arrays, so it needs an applied edit before it can become valid.
    /// </summary>
    public static ImportDraftRow Create(
        Guid tenantId, Guid draftId, string sheet, int sourceRow, string cellsJson, Guid? id = null)
    {
        return new ImportDraftRow
        {
            Id = id ?? Guid.NewGuid(),
            TenantId = tenantId,
            DraftId = draftId,
            Sheet = sheet,
            SourceRow = sourceRow,
            CellsJson = cellsJson,
            Revision = 1
        };
    }

    /// <summary>
    /// Applies an operator edit and re-derives the row's state from it.
    /// <para>
    /// Stores ONLY what the workbook gave the row plus the operator's choices; the parse's
    /// interpretation is never written here — it is re-derived on every load, so nothing off the
    /// wire can mint a derived value and call it parsed.
    /// </para>
    /// Revision advances only when the edit changed something, so a client that echoes the
    /// revision it last saw is never refused for a change it made itself, while a second writer
    /// holding the original is.
    /// </summary>
    public bool Apply(
        string cellsJson, string resolutionJson, string action, string status, string problemsJson)
    {
        // Comparison is ordinal string equality on the JSON text, so a semantically equal document
        // with different key order or whitespace counts as a change and advances Revision.
        if (CellsJson == cellsJson && ResolutionJson == resolutionJson
            && Action == action && Status == status && ProblemsJson == problemsJson)
        {
            // No change means Revision stays, so a client resubmitting its own last write is not
            // refused.
            return false;
        }

        CellsJson = cellsJson;
        ResolutionJson = resolutionJson;
        Action = action;
        Status = status;
        ProblemsJson = problemsJson;
        // Only bumped after all fields are written; callers compare the client's revision with
        // this before calling Apply.
        Revision++;
        return true;
    }

    /// <summary>Marks the row committed with what realising it did to it.</summary>
    public void MarkCommitted(string outcomeJson)
    {
        // Sets Status unconditionally and always advances Revision, even on a repeat call, so any
        // edit racing a commit sees a new revision.
        Status = "committed";
        OutcomeJson = outcomeJson;
        Revision++;
    }
}
