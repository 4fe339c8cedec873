namespace Alnerio.Application.Import;

/// <summary>
/// Read-model DTOs for the import-wizard surface. The wizard renders
/// entirely from these types rather than from the runtime-contract /
/// persistence entities.
/// </summary>
public sealed record ImportDraftRowsDto(
    IReadOnlyList<ImportDraftRowDto> Items,
    int TotalCount,
    int Page,
    int PageSize,
    int DraftRevision);

/// <summary>
/// One written row, keyed by its sheet and source row; RecordId is nullable because not every
/// result carries a record.
/// </summary>
public sealed record ImportCommitRowResultDto(
    Guid RowId,
    string Sheet,
    int SourceRow,
    string Result,
    Guid? RecordId);

/// <summary>
/// A row held for approval, reported with its Code instead of a record id.
/// </summary>
public sealed record ImportCommitHeldDto(
    Guid RowId,
    string Sheet,
    int SourceRow,
    string Code);

/// <summary>
/// <para>
/// Rows/Held are relative to the caller's view; HiddenRows/HiddenHeld
/// count the rows that were withheld from this view.
/// </para>
/// <para>
/// Implements <see cref="Common.Audit.IAuditRowsOutcome"/> so the audit
/// record carries exactly the rows that were written
/// (<c>Committed</c>). Held rows are deliberately NOT refused rows:
/// a held row is not source-invalid, it awaits an approval.
/// </para>
/// </summary>
public sealed record ImportCommitResultDto(
    Guid DraftId,
    int ReviewedRevision,
    int NewRevision,
    string Status,
    int Committed,
    int RowsRemaining,
    IReadOnlyList<ImportCommitRowResultDto> Rows,
    IReadOnlyList<ImportCommitHeldDto> Held,
    int HiddenRows = 0,
    int HiddenHeld = 0)
    : Common.Audit.IAuditRowsOutcome
{
    /// <summary>
    /// The audit record counts exactly the rows written, so it reports Committed; hidden rows are
    /// not subtracted or added here.
    /// </summary>
    int Common.Audit.IAuditRowsOutcome.WrittenRows => Committed;

    /// <summary>
    /// Always empty: held rows await approval rather than being source-invalid, so this outcome
    /// reports no refused rows.
    /// </summary>
    IEnumerable<int> Common.Audit.IAuditRowsOutcome.RefusedRowNumbers =>
        Array.Empty<int>();
}

/// <summary>Per-unit product-conversion facts.</summary>
public sealed record ImportUnitFacts(
    Guid UnitId,
    decimal Factor,
    Guid? BaseUnitId = null,
    decimal? BaseFactor = null);
