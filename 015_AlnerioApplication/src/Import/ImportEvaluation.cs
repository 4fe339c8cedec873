namespace Alnerio.Application.Import;

/// <summary>The records one evaluation built, before delivery.</summary>
public sealed record ImportEvaluation(
    IReadOnlyList<ImportWorkRow> Added,
    IReadOnlyList<ImportWorkRow> Removed,
    ImportChangeSet Changes);
