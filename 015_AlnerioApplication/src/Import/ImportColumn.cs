namespace Alnerio.Application.Import;

/// <summary>
/// One column of an import sheet: enough to render it on the downloadable
/// template, validate it on upload and bind it to the import command.
/// </summary>
/// <param name="Id">
/// The canonical header: the name the input sheet uses for this column and
/// the name the import command binds it to.
/// </param>
/// <param name="Type">The column's value format.</param>
/// <param name="Required">Whether every row must supply the value.</param>
/// <param name="LabelAr">The column's Arabic label.</param>
/// <param name="LabelEn">The column's English label.</param>
/// <param name="HelpAr">An instruction shown under the column, in Arabic.</param>
/// <param name="HelpEn">An instruction shown under the column, in English.</param>
/// <param name="Example">An example value.</param>
/// <param name="LegacyAliases">Older headers the column also answers to.</param>
/// <param name="Choices">The value set of a closed-list column; empty otherwise.</param>
/// <param name="TextFormat">Whether the column is rendered as a text cell.</param>
/// <param name="IsStockCell">Whether the column holds the value of a stock cell.</param>
/// <param name="MaxLength">The longest value the column accepts, if limited.</param>
public sealed record ImportColumn(
    string Id,
    ImportColumnType Type,
    bool Required,
    string LabelAr,
    string LabelEn,
    string HelpAr,
    string HelpEn,
    string Example,
    IReadOnlyList<string> LegacyAliases,
    IReadOnlyList<ImportChoice> Choices,
    bool TextFormat = false,
    bool IsStockCell = false,
    int? MaxLength = null);

/// <summary>
/// One value of a closed list column: the value the sheet carries and its
/// labels in each language.
/// </summary>
/// <param name="Value">The canonical value.</param>
/// <param name="LabelAr">The Arabic label.</param>
/// <param name="LabelEn">The English label.</param>
public sealed record ImportChoice(string Value, string LabelAr, string LabelEn);
