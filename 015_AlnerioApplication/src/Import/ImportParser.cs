namespace Alnerio.Application.Import;

/// <summary>A problem attached to a sheet cell, identified by a code. The API
/// maps these to localised text — this layer stays free of Arabic/English text.</summary>
public sealed record ImportProblem(string ColumnId, string Code,
    IReadOnlyDictionary<string, string>? Values = null, bool Warning = false);

/// <summary>One parsed sheet row: raw cell texts keyed by stable column id, in
/// the sheet's own column order.</summary>
public sealed record ParsedImportRow(string Sheet, int SourceRow,
    Dictionary<string, string> Cells, List<ImportProblem> Problems, bool ProductReference = false);

/// <summary>
/// Template kind and version are null when the file carries no template markers.
/// </summary>
public sealed record ParsedImportFile(IReadOnlyList<ParsedImportRow> Rows,
    string? TemplateKind = null, int? TemplateVersion = null);
