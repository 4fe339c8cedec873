using System.Globalization;
using Alnerio.Domain.Catalog.Enums;

namespace Alnerio.Application.Import;

// Checks each template row cell by cell, without assuming one number format:
// a value that reads two ways is reported as ambiguous rather than guessed.
public static class ImportRowValidator
{
    // The inventory document line stores four decimals. Larger amounts cannot
    // be represented — reject them at the row that carries the bad value.
    public const decimal MaxQuantity = 999999999999m;     // 10^12 - 1
    /// <summary>
    /// With four decimals, 10^14 - 1 uses 14 integer digits, the full 18 - 4 of decimal(18,4);
    /// quantities keep two digits more headroom.
    /// </summary>
    public const decimal MaxAmount = 99999999999999m;     // 10^14 - 1
    public const int StockDecimals = 4;

    // The longest batch number a lot row may carry.
    public const int MaxLotNumberLength = 100;

    private static string? Cell(IReadOnlyDictionary<string, string> row, string id)
    {
        // A missing key, a null value and a cell that is blank after trimming all read as null, so
        // Require and the checks treat them alike.
        var raw = row.TryGetValue(id, out var value) && value is not null
            ? ImportCells.TrimCell(value)
            : null;
        return raw is { Length: > 0 } ? raw : null;
    }

    // A cell longer than its column's declared MaxLength is a problem at that
    // column.
    private static void CheckLengths(ImportSheet sheet, IReadOnlyDictionary<string, string> row, List<ImportProblem> problems)
    {
        foreach (var column in sheet.Columns)
        {
            if (column.MaxLength is not { } max)
                continue;

            var value = Cell(row, column.Id);
            if (value is not null && value.Length > max)
                problems.Add(new(column.Id, "IMPORT_CELL_TOO_LONG", new Dictionary<string, string> { ["max"] = max.ToString(CultureInfo.InvariantCulture) }));
        }
    }

    private static void Require(IReadOnlyDictionary<string, string> row, string id, List<ImportProblem> problems)
    {
        if (Cell(row, id) is null)
            problems.Add(new(id, "IMPORT_REQUIRED"));
    }

    public static decimal? Number(IReadOnlyDictionary<string, string> row, string id, List<ImportProblem>? problems = null)
    {
        // An empty cell comes back as null, which ReadNumber receives; only the Number kind yields
        // a value. Any other kind returns null, so "missing" and "unreadable" look the same to the
        // caller.
        var number = ImportCells.ReadNumber(Cell(row, id));
        switch (number.Kind)
        {
            case ImportNumberKind.Number:
                return number.Value;
            case ImportNumberKind.Ambiguous:
                // The report carries both readings the value allows, so the user can see which one
                // was meant and rewrite the cell unambiguously.
                problems?.Add(new(id, "IMPORT_NUMBER_AMBIGUOUS", new Dictionary<string, string>
                {
                    ["value"] = Cell(row, id)!,
                    ["grouped"] = number.Grouped,
                    ["decimal"] = number.Decimal,
                }));
                return null;
            case ImportNumberKind.Invalid:
                // The ! is sound here because a cell that reaches Invalid was non-empty.
                problems?.Add(new(id, "IMPORT_NUMBER_INVALID", new Dictionary<string, string> { ["value"] = Cell(row, id)! }));
                return null;
            default:
                return null;
        }
    }

    // True when the value fits the inventory document line exactly: at most
    // four decimals.
    public static bool FitsStock(decimal quantity) =>
        quantity == decimal.Round(quantity, StockDecimals);

    public static string Limit(decimal max) =>
        max.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The limit applies to the absolute value, so a huge negative is reported as too large rather
    /// than as negative. On that path it returns null, so the sign checks after it do not add a
    /// second problem.
    /// </summary>
    private static decimal? Bounded(IReadOnlyDictionary<string, string> row, string id, List<ImportProblem> problems, decimal max)
    {
        var value = Number(row, id, problems);
        if (value is null || Math.Abs(value.Value) <= max)
            return value;

        // TOO_LARGE is added to the same list, so a cell can carry only one number problem.
        problems.Add(new(id, "IMPORT_NUMBER_TOO_LARGE", new Dictionary<string, string>
        {
            ["value"] = Cell(row, id)!,
            ["limit"] = Limit(max),
        }));
        return null;
    }

    // One place for the label -> value mapping, because every sheet that
    // carries a dropdown must resolve the same way, or an English label is
    // valid in one column and rejected in the next.
    public static string? Choice(ImportColumn column, string text) =>
        column.Choices.FirstOrDefault(c =>
            string.Equals(c.Value, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(c.LabelAr, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(c.LabelEn, text, StringComparison.OrdinalIgnoreCase))?.Value;

    private static void CheckChoice(IReadOnlyDictionary<string, string> row, ImportSheet sheet, string id, List<ImportProblem> problems)
    {
        var column = sheet.Column(id);
        var value = Cell(row, id);
        if (value is null || Choice(column, value) is not null)
            return;

        // Say what the column accepts — and do it in Arabic, the way the rest of
        // the importer's messages are, and by the workbook's own labels.
        problems.Add(new(id, "IMPORT_CHOICE_INVALID", new Dictionary<string, string>
        {
            ["value"] = value,
            ["allowed"] = string.Join("، ", column.Choices.Select(c => c.LabelAr)),
        }));
    }

    // The record's own declared sold-by value, or the default when the cell is
    // empty or cannot be read.
    public static ProductSoldBy SoldBy(IReadOnlyDictionary<string, string> row)
    {
        var raw = Cell(row, "product.soldBy");
        // The label is mapped to its choice value first, as the validator does; an unmapped text
        // is passed through, and any failure falls back to the default.
        var text = raw is null ? null : Choice(ImportColumns.Products.Column("product.soldBy"), raw) ?? raw;
        return ImportRules.TryParseSoldBy(text, out var soldBy) ? soldBy : default;
    }

    // ---- Products ---------------------------------------------------------

    public static List<ImportProblem> ValidateProduct(IReadOnlyDictionary<string, string> row, ImportLookups lookups)
    {
        List<ImportProblem> problems = [];
        CheckLengths(ImportColumns.Products, row, problems);
        Require(row, "product.nameAr", problems);
        Require(row, "product.category", problems);
        // A required but missing price is reported only as IMPORT_REQUIRED; Bounded then sees null
        // and adds nothing more.
        Require(row, "product.price", problems);

        // A negative selling price is rejected. Capped for the same reason the
        // costs below are: the cell goes to a decimal(18,4).
        if (Bounded(row, "product.price", problems, MaxAmount) is < 0)
            problems.Add(new("product.price", "IMPORT_PRICE_NEGATIVE"));

        // TryParseSoldBy accepts the enum name, NOT a bare integer — so a
        // column of stray numbers surfaces here, at the row, not as a
        // workbook-wide failure.
        var soldBy = Cell(row, "product.soldBy");
        if (soldBy is not null)
        {
            // This resolution matches SoldBy exactly, so a value the validator passes is the value
            // the import stores.
            var text = Choice(ImportColumns.Products.Column("product.soldBy"), soldBy) ?? soldBy;
            if (!ImportRules.TryParseSoldBy(text, out _))
                problems.Add(new("product.soldBy", "IMPORT_SOLD_BY_INVALID"));
        }

        // A non-negative whole number of places, nothing more.
        if (Number(row, "product.decimals", problems) is { } decimals &&
            (decimals < 0 || decimals != decimal.Truncate(decimals)))
            problems.Add(new("product.decimals", "IMPORT_QUANTITY_DECIMALS_INVALID"));

        // Shape only: digits, folded first, and short enough.
        if (Cell(row, "product.scaleCode") is { } code && !ImportRules.IsScaleCode(code))
            problems.Add(new("product.scaleCode", "IMPORT_SCALE_CODE_INVALID"));

        // Opening stock and its cost: neither may be negative.
        if (Bounded(row, "product.openingQuantity", problems, MaxQuantity) is < 0)
            problems.Add(new("product.openingQuantity", "IMPORT_QUANTITY_NEGATIVE"));

        // Capped at the amount columns' own decimal(18,4) ceiling.
        if (Bounded(row, "product.unitCost", problems, MaxAmount) is < 0)
            problems.Add(new("product.unitCost", "IMPORT_COST_NEGATIVE"));

        return problems;
    }

    // ---- Ingredients ------------------------------------------------------

    public static List<ImportProblem> ValidateIngredient(IReadOnlyDictionary<string, string> row, ImportLookups lookups)
    {
        List<ImportProblem> problems = [];
        CheckLengths(ImportColumns.Ingredients, row, problems);
        Require(row, "ingredient.nameAr", problems);
        Require(row, "ingredient.unit", problems);

        // The unit is looked up only when it is present; an empty unit is already reported by
        // Require and is not checked twice.
        if (Cell(row, "ingredient.unit") is { } unit && lookups.FindUnit(unit) is null)
            problems.Add(new("ingredient.unit", "IMPORT_UOM_NOT_FOUND", new Dictionary<string, string>
            {
                ["value"] = unit,
                ["allowed"] = lookups.AllowedUnits(),
            }));

        CheckChoice(row, ImportColumns.Ingredients, "ingredient.itemType", problems);
        CheckChoice(row, ImportColumns.Ingredients, "ingredient.tracking", problems);
        CheckChoice(row, ImportColumns.Ingredients, "ingredient.costing", problems);

        if (Bounded(row, "ingredient.openingQuantity", problems, MaxQuantity) is < 0)
            problems.Add(new("ingredient.openingQuantity", "IMPORT_QUANTITY_NEGATIVE"));

        if (Bounded(row, "ingredient.unitCost", problems, MaxAmount) is < 0)
            problems.Add(new("ingredient.unitCost", "IMPORT_COST_NEGATIVE"));

        return problems;
    }

    // ---- Recipes ----------------------------------------------------------

    // One ROW is one recipe line; grouping the rows into recipes is left to
    // ApplyRecipe.
    public static List<ImportProblem> ValidateRecipe(IReadOnlyDictionary<string, string> row, ImportLookups lookups)
    {
        List<ImportProblem> problems = [];
        CheckLengths(ImportColumns.Recipes, row, problems);
        Require(row, "recipe.dish", problems);
        Require(row, "recipe.ingredient", problems);
        Require(row, "recipe.quantity", problems);
        Require(row, "recipe.unit", problems);

        // The comparison is "<= 0", not "< 0": a recipe line with zero quantity is rejected here,
        // while opening stock may be zero.
        if (Bounded(row, "recipe.quantity", problems, MaxQuantity) is <= 0)
            problems.Add(new("recipe.quantity", "IMPORT_QUANTITY_NOT_POSITIVE"));

        if (Cell(row, "recipe.unit") is { } unit && lookups.FindUnit(unit) is null)
            problems.Add(new("recipe.unit", "IMPORT_UOM_NOT_FOUND", new Dictionary<string, string>
            {
                ["value"] = unit,
                ["allowed"] = lookups.AllowedUnits(),
            }));

        return problems;
    }

    // ---- Lots -------------------------------------------------------------

    public static List<ImportProblem> ValidateLot(IReadOnlyDictionary<string, string> row, ImportLookups lookups)
    {
        List<ImportProblem> problems = [];
        CheckLengths(ImportColumns.Lots, row, problems);
        Require(row, "lot.product", problems);
        Require(row, "lot.batchNumber", problems);
        Require(row, "lot.expiryDate", problems);
        Require(row, "lot.quantity", problems);

        // This rule applies on top of CheckLengths, whatever MaxLength the column itself declares.
        if (Cell(row, "lot.batchNumber") is { Length: > MaxLotNumberLength })
            problems.Add(new("lot.batchNumber", "IMPORT_LOT_NUMBER_TOO_LONG", new Dictionary<string, string>
            {
                ["max"] = MaxLotNumberLength.ToString(CultureInfo.InvariantCulture),
            }));

        var expiry = ImportCells.ReadDate(Cell(row, "lot.expiryDate"));
        // Only Invalid is reported; an empty date reads as a kind other than Invalid and is left
        // to Require.
        if (expiry.Kind == ImportDateKind.Invalid)
            problems.Add(new("lot.expiryDate", "IMPORT_DATE_INVALID", new Dictionary<string, string>
            {
                ["value"] = Cell(row, "lot.expiryDate")!,
            }));

        // Lot quantity must be positive and within the quantity cap; an empty cell gets only
        // IMPORT_REQUIRED.
        if (Bounded(row, "lot.quantity", problems, MaxQuantity) is <= 0)
            problems.Add(new("lot.quantity", "IMPORT_QUANTITY_NOT_POSITIVE"));

        if (Bounded(row, "lot.unitCost", problems, MaxAmount) is < 0)
            problems.Add(new("lot.unitCost", "IMPORT_COST_NEGATIVE"));

        return problems;
    }

    /// <summary>
    /// Sheet keys are matched exactly, in lowercase; any other name throws rather than passing the
    /// row unchecked.
    /// </summary>
    public static List<ImportProblem> Validate(string sheet, IReadOnlyDictionary<string, string> row, ImportLookups lookups) => sheet switch
    {
        "product" => ValidateProduct(row, lookups),
        "ingredient" => ValidateIngredient(row, lookups),
        "recipe" => ValidateRecipe(row, lookups),
        "lot" => ValidateLot(row, lookups),
        _ => throw new ArgumentOutOfRangeException(nameof(sheet), sheet, "Unknown import sheet"),
    };
}
