/*
 * String codes for import errors and issues, each value prefixed IMPORT_ and written in upper
 * case, so the value, not the member name, is what a caller or evaluator compares against. The
 * constants fall into runs: file and workbook refusals, per-cell and per-row value checks,
 * matching and stock-state conflicts, permission and draft-lifecycle refusals, the commit's own
 * refusals, and a later run of unit, date, lot and numeric-range checks. A code's value has to
 * stay stable once issued, since changing it changes what every holder of the string sees.
 */
namespace Alnerio.Application.Import;

/// <summary>
/// Codes the import commands carry on their <c>ErrorResponse</c>. The two with handler
/// behaviour — <see cref="ItemSettingsLocked"/> and <see cref="CommitBusy"/> — are load-bearing;
/// the rest keep their established names and are reported by the evaluators, which carry them
/// on issues instead.
/// </summary>
public static class ImportCodes
{
    /// <summary>
    /// Whole-file refusals: size, type, readability and encoding, the wrong template, the draft,
    /// column, row, workbook-size and parse-time limits, and cell shapes the reader cannot take.
    /// </summary>
    public const string FileTooLarge = "IMPORT_FILE_TOO_LARGE";
    public const string FileType = "IMPORT_FILE_TYPE";
    public const string FileUnreadable = "IMPORT_FILE_UNREADABLE";
    public const string FileEncoding = "IMPORT_FILE_ENCODING";
    public const string WrongTemplate = "IMPORT_WRONG_TEMPLATE";
    public const string TooManyDrafts = "IMPORT_TOO_MANY_DRAFTS";
    public const string TooManyColumns = "IMPORT_TOO_MANY_COLUMNS";
    public const string TooManyRows = "IMPORT_TOO_MANY_ROWS";
    public const string WorkbookTooBig = "IMPORT_WORKBOOK_TOO_BIG";
    public const string ParseTimeout = "IMPORT_PARSE_TIMEOUT";
    public const string MergedCells = "IMPORT_MERGED_CELLS";
    public const string FormulaNoValue = "IMPORT_FORMULA_NO_VALUE";
    public const string CellTooLong = "IMPORT_CELL_TOO_LONG";

    /// <summary>
    /// Cell and row value checks: required cells, number parsing, choice lists, the signs of price,
    /// cost and quantity, units and their groups, sold-by and decimal settings, and scale codes.
    /// </summary>
    public const string Required = "IMPORT_REQUIRED";
    public const string NumberInvalid = "IMPORT_NUMBER_INVALID";
    public const string NumberAmbiguous = "IMPORT_NUMBER_AMBIGUOUS";
    public const string ChoiceInvalid = "IMPORT_CHOICE_INVALID";
    public const string PriceNegative = "IMPORT_PRICE_NEGATIVE";
    public const string CostNegative = "IMPORT_COST_NEGATIVE";
    public const string QuantityNegative = "IMPORT_QUANTITY_NEGATIVE";
    public const string QuantityNotPositive = "IMPORT_QUANTITY_NOT_POSITIVE";
    public const string UomNotFound = "IMPORT_UOM_NOT_FOUND";
    public const string UomGroupMismatch = "IMPORT_UOM_GROUP_MISMATCH";
    public const string SoldByInvalid = "IMPORT_SOLD_BY_INVALID";
    public const string QuantityDecimalsInvalid = "IMPORT_QUANTITY_DECIMALS_INVALID";
    public const string ScaleCodeInvalid = "IMPORT_SCALE_CODE_INVALID";
    public const string ScaleCodeTaken = "IMPORT_SCALE_CODE_TAKEN";
    /// <summary>
    /// Uniqueness and matching conflicts, against existing data or within the file itself, plus
    /// rows that meet an item already stocked or serial-tracked.
    /// </summary>
    public const string BarcodeTaken = "IMPORT_BARCODE_TAKEN";
    public const string SkuExists = "IMPORT_SKU_EXISTS";
    public const string DuplicateInFile = "IMPORT_DUPLICATE_IN_FILE";
    public const string MatchAmbiguous = "IMPORT_MATCH_AMBIGUOUS";
    public const string CategoryAmbiguous = "IMPORT_CATEGORY_AMBIGUOUS";
    public const string TargetChanged = "IMPORT_TARGET_CHANGED";
    public const string AlreadyStocked = "IMPORT_ALREADY_STOCKED";
    public const string SerialTracked = "IMPORT_SERIAL_TRACKED";
    public const string RecipeAndDirect = "IMPORT_RECIPE_AND_DIRECT";
    public const string RecipeDishUnknown = "IMPORT_RECIPE_DISH_UNKNOWN";
    public const string NewIngredientUnit = "IMPORT_NEW_INGREDIENT_UNIT";
    /// <summary>
    /// Permission, feature and dependency holds, then draft and commit lifecycle refusals, such as
    /// a changed or finished draft, an already committed row, or a commit that still has problems.
    /// </summary>
    public const string SheetNotPermitted = "IMPORT_SHEET_NOT_PERMITTED";
    public const string SheetFeatureOff = "IMPORT_SHEET_FEATURE_OFF";
    public const string HeldByDependency = "IMPORT_HELD_BY_DEPENDENCY";
    public const string DraftChanged = "IMPORT_DRAFT_CHANGED";
    public const string DraftFinished = "IMPORT_DRAFT_FINISHED";
    public const string RowCommitted = "IMPORT_ROW_COMMITTED";
    public const string CommitHasProblems = "IMPORT_COMMIT_HAS_PROBLEMS";
    public const string NoBranch = "IMPORT_NO_BRANCH";
    public const string SheetRepeated = "IMPORT_SHEET_REPEATED";
    public const string OpeningCollision = "IMPORT_OPENING_COLLISION";
    public const string RecipeDuplicateIngredient = "IMPORT_RECIPE_DUPLICATE_INGREDIENT";

    /// <summary>
    /// The accompanying item has settings a file may not change while it is referenced, and
    /// the values differ. Refused whole, as the first write in the commit, before any rule
    /// runs against a value the check has not vouched for.
    /// </summary>
    public const string ItemSettingsLocked = "IMPORT_ITEM_SETTINGS_LOCKED";
    public const string WriteRefused = "IMPORT_WRITE_REFUSED";
    public const string CommitBusy = "IMPORT_COMMIT_BUSY";

    public const string UnitDiffers = "IMPORT_UNIT_DIFFERS";
    public const string TimedInvalid = "IMPORT_TIMED_INVALID";
    public const string RowNeedsCatalog = "IMPORT_ROW_NEEDS_CATALOG";
    public const string UploadNothingPermitted = "IMPORT_UPLOAD_NOTHING_PERMITTED";
    public const string DateInvalid = "IMPORT_DATE_INVALID";
    /// <summary>
    /// Lot codes: date, duplicate and length checks, the lot's product lookup, mixed lot columns,
    /// waiting on undecided rows, and the item's barcode and batch requirements.
    /// </summary>
    public const string LotExpired = "IMPORT_LOT_EXPIRED";
    public const string LotDuplicate = "IMPORT_LOT_DUPLICATE";
    public const string LotNumberTooLong = "IMPORT_LOT_NUMBER_TOO_LONG";
    public const string LotProductUnknown = "IMPORT_LOT_PRODUCT_UNKNOWN";
    public const string LotProductAmbiguous = "IMPORT_LOT_PRODUCT_AMBIGUOUS";
    public const string LotProductAmbiguousRows = "IMPORT_LOT_PRODUCT_AMBIGUOUS_ROWS";
    public const string LotColumnsMixed = "IMPORT_LOT_COLUMNS_MIXED";
    public const string LotWaitsForUndecided = "IMPORT_LOT_WAITS_FOR_UNDECIDED";
    public const string LotItemNotBatch = "IMPORT_LOT_ITEM_NOT_BATCH";
    public const string LotItemBarcodeRepeated = "IMPORT_LOT_ITEM_BARCODE_REPEATED";
    public const string LotItemNoBarcode = "IMPORT_LOT_ITEM_NO_BARCODE";
    /// <summary>
    /// Date order, quantity precision and numeric size limits, including a stock value over its
    /// limit.
    /// </summary>
    public const string DateOrder = "IMPORT_DATE_ORDER";
    public const string QuantityTooPrecise = "IMPORT_QUANTITY_TOO_PRECISE";
    public const string NumberTooLarge = "IMPORT_NUMBER_TOO_LARGE";
    public const string StockValueTooLarge = "IMPORT_STOCK_VALUE_TOO_LARGE";
    public const string LegacyProductUnknown = "IMPORT_LEGACY_PRODUCT_UNKNOWN";
}
