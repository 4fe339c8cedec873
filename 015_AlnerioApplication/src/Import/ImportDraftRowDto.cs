namespace Alnerio.Application.Import;

using System.Text.Json.Serialization;

/// <summary>One draft row as the UI sees it: the original cells, its computed action and target, the unit the
/// import would use, what its formulas changed, and its problems.</summary>
public sealed record ImportDraftRowDto(
    Guid Id,
    string Sheet,
    int SourceRow,
    IReadOnlyDictionary<string, string> Cells,
    string Action,
    string Status,
    int Revision,
    IReadOnlyList<ImportProblemDto> Problems,
    Guid? TargetId,
    ImportCandidateDto? Target,
    IReadOnlyList<ImportCandidateDto> Candidates,
    IReadOnlyList<ImportCellChangeDto> Changes,
    bool FromRecipe,
    bool NeedsUnitConfirmation,
    decimal? BaseQuantity,
    string? BaseUnitNameAr,
    string? BaseUnitNameEn,
    bool ReplacesRecipe,
    decimal? StockFactor = null,
    decimal? BaseCost = null)
{
    /// <summary>Set only on the response to a confirm/override/discard call: the re-judgement of a row made valid or
    /// invalid by a row it depends on ("non-atomic invalidation"). <see langword="null"/> on a response that rebuilt
    /// the session, and omitted from the wire when there is none (the common case).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ImportRowRevisionDto>? Rejudged { get; init; }
}
