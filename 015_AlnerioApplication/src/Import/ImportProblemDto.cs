namespace Alnerio.Application.Import;

/// <summary>One problem on a draft row. <paramref name="ColumnId"/> is <see langword="null"/> for a row-level
/// problem. <paramref name="Values"/> parameterizes the localized message.</summary>
public sealed record ImportProblemDto(string? ColumnId, string Code, IReadOnlyDictionary<string, string> Values, bool Warning);
