namespace Alnerio.Application.Import;

// Application-layer view models for the cross-session import drafts.
// These are presentation shapes; they never expose EF entities and never
// carry a partner connection string (an import payload is partner DATA).

using System.Text.Json.Serialization;

// A single draft composed into the read model. Revision rides along so
// the UI can resync; IsMine tells the page whether it may UPDATE/DELETE;
// CommitAllRefusal/CanDelete are server-evaluated gates so the UI greys
// out the apply/delete controls when the caller's branch/store forecloses
// them (ADR-0008): the same predicate runs at commit time, the UI merely
// mirrors it. ExpiresInDays is informational (30-day retention); null
// until the draft has been touched since TTL policy was applied.
public sealed record ImportDraftDto(
    Guid Id,
    string FileName,
    string Status,
    int Revision,
    Guid BranchId,
    Guid StoreId,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    bool IsMine,
    ImportDraftSummaryDto Summary,
    IReadOnlyList<ImportDraftSheetDto> Sheets,
    ImportConsequencesDto Consequences,
    string? CommitAllRefusal,
    bool CanDelete,
    string? CommitReadyRefusal = null,
    int? ExpiresInDays = null)
{
    // Present only on a review-resolve response (ADR-0003 audit trail):
    // which rows the resolve re-judged as {RowId, From, Revision}. Never on
    // a list/get/refreeze response, so the JSON key disappears entirely
    // instead of appearing as null/empty.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ImportRowRevisionDto>? Rejudged { get; init; }
}

// A row the review-resolve re-judged, with the revision transition: the
// audit trail the caller could not previously infer from refreeze's opaque
// changed count (ADR-0003 §re-judge, "Neither seam exposed which rows got
// re-judged, with from→to revisions").
public sealed record ImportRowRevisionDto(
    Guid RowId,
    int From,
    int Revision);

/// <summary>
/// List-row shape of a draft, deliberately lighter than ImportDraftDto: no Revision, Status,
/// branch/store, sheets, consequences or commit refusals, so a list cannot be used to apply or
/// resync a draft. CanDelete defaults to false, so any construction that omits it shows the delete
/// control as unavailable rather than permitted. ExpiresInDays keeps ImportDraftDto's rule: null
/// until the draft has been touched since the retention policy applied. RowCount and Problems are
/// plain counts for the summary line.
/// </summary>
public sealed record ImportDraftListItemDto(
    Guid Id,
    string FileName,
    DateTime UpdatedAt,
    bool IsMine,
    int RowCount,
    int Problems,
    int? ExpiresInDays = null,
    bool CanDelete = false);

// A disambiguation candidate (e.g. one of several same-named users):
// enough for the resolver UI to offer the operator a concrete choice.
public sealed record ImportCandidateDto(
    Guid Id,
    string NameAr,
    string NameEn);
