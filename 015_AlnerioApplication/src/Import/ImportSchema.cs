namespace Alnerio.Application.Import;

/// <summary>What has been settled about one import row's target.</summary>
public sealed record ImportRowResolution(
    Guid? TargetId = null,
    uint? TargetVersion = null,
    string? TargetFingerprint = null,
    IReadOnlyList<Guid>? Candidates = null,
    bool ActionChosen = false,
    bool FromRecipe = false,
    bool UnitConfirmed = false,
    IReadOnlyList<ImportProblem>? ReaderProblems = null,
    bool DishStamped = false,
    Guid? DishRowId = null,
    bool IngredientStamped = false,
    Guid? IngredientId = null,
    uint? IngredientVersion = null,
    Guid? IngredientRowId = null,
    bool Matched = false,
    bool Edited = false,
    Guid? CategoryId = null,
    ImportUnitFacts? Units = null,
    bool ProductReference = false,
    IReadOnlyList<string>? IgnoredColumns = null,
    bool ReferenceBarcode = false,
    bool OldStockRow = false);

/// <summary>One worksheet row as it moves through the import.</summary>
public sealed class ImportWorkRow
{
    /// <summary>Stable identifier, shared by every stage.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Rows from different sheets can share a SourceRow, so the sheet is needed to place a row.
    /// </summary>
    public required string Sheet { get; init; }

    /// <summary>The worksheet row.</summary>
    public int SourceRow { get; init; }

    /// <summary>The raw cells, by column id.</summary>
    public required Dictionary<string, string> Cells { get; init; }

    /// <summary>Builds a row with a fresh id.</summary>
    public static ImportWorkRow New(string sheet, int sourceRow, Dictionary<string, string> cells) =>
        new() { Sheet = sheet, SourceRow = sourceRow, Cells = cells };

    /// <summary>
    /// New rows default to creating a record until an action is chosen.
    /// </summary>
    public string Action { get; set; } = "create";

    /// <summary>
    /// New rows start as problems until evaluation assigns a status.
    /// </summary>
    public string Status { get; set; } = "problem";

    public List<ImportProblem> Problems { get; set; } = new();

    /// <summary>
    /// A fresh row starts with nothing settled: no target, no candidates and every flag false.
    /// </summary>
    public ImportRowResolution Resolution { get; set; } = new();

    /// <summary>True until the row has been committed.</summary>
    public bool IsOpen => Status != "committed";

    /// <summary>True for an open row that is not skipped.</summary>
    public bool IsLive => IsOpen && Action != "skip";

    /// <summary>The cell's value, trimmed; null when blank.</summary>
    public string? Cell(string id)
    {
        // A missing key and a null value both count as blank, so callers never see an empty
        // string.
        if (!Cells.TryGetValue(id, out var v) || v is null)
            return null;
        var trimmed = ImportCells.TrimCell(v);
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>Whether the reader flagged the column's date as out of order.</summary>
    public bool DateHeld(string columnId)
    {
        // Only problems the reader recorded are checked here, not the row's own Problems list.
        var problems = Resolution.ReaderProblems;
        if (problems is null)
            return false;
        return problems.Any(p => p.ColumnId == columnId && p.Code == "IMPORT_DATE_ORDER");
    }

    /// <summary>Adds a problem unless the same code is already recorded for the column.</summary>
    public void Add(string columnId, string code, Dictionary<string, string>? values = null, bool warning = false)
    {
        // Only the first problem per column and code is kept; later duplicates with different
        // values or warning flag are dropped.
        if (!Problems.Any(p => p.ColumnId == columnId && p.Code == code))
            Problems.Add(new ImportProblem(columnId, code, values, warning));
    }
}
