namespace Alnerio.Application.Import;

/// <summary>
/// The Type field carries the enum name as text, so renaming an enum member changes what clients
/// receive.
/// </summary>
public sealed record ImportColumnsDto(
    string Kind,
    int Version,
    string NotImportedAr,
    string NotImportedEn,
    IReadOnlyList<ImportSheetDto> Sheets)
{
    // The column manifest of every sheet, so the editor and the file agree about
    // which columns a sheet has.
    public static ImportColumnsDto Current() => new(
        "setup",
        1,
        ImportColumns.NotImported(arabic: true),
        ImportColumns.NotImported(arabic: false),
        ImportColumns.All.Select(s => new ImportSheetDto(
            s.Key, s.NameAr, s.NameEn,
            s.Columns.Select(c => new ImportColumnDto(
                c.Id, c.Type.ToString(), c.Required, c.IsStockCell,
                c.LabelAr, c.LabelEn, c.HelpAr, c.HelpEn, c.Example,
                c.Choices.Select(x => new ImportChoiceDto(x.Value, x.LabelAr, x.LabelEn)).ToList())).ToList())).ToList());
}

// Everything the importer knows about one column - not just the cell type.
public sealed record ImportColumnDto(
    string Id,
    string Type,
    bool Required,
    bool IsStockCell,
    string LabelAr,
    string LabelEn,
    string HelpAr,
    string HelpEn,
    string Example,
    IReadOnlyList<ImportChoiceDto> Choices);

/// <summary>
/// Each choice carries its value with both the Arabic and English labels.
/// </summary>
public sealed record ImportChoiceDto(string Value, string LabelAr, string LabelEn);

/// <summary>
/// Columns keep the order of the source sheet's column list, because Select and ToList preserve
/// order.
/// </summary>
public sealed record ImportSheetDto(
    string Key,
    string NameAr,
    string NameEn,
    IReadOnlyList<ImportColumnDto> Columns);
