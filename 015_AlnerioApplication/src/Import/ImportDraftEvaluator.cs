using System.Globalization;
using System.Text.Json;
using Alnerio.Application.Catalog;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Enums;

namespace Alnerio.Application.Import;

/// <summary>
/// Turns a draft into its current state. It re-derives every open row's problems
/// and the plan from the cells and the lookup snapshot; only the writer's answers survive.
///
/// Two callers, two modes. The UI view <i>reports</i> a drifted outcome; the
/// persisting evaluator stamps what it resolves.
/// </summary>
public static class ImportDraftEvaluator
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string ToJson<T>(T value) => JsonSerializer.Serialize(value, Json);
    public static T? FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Json);

    static string Key(string? s) => ImportMatcher.Key(s);
    static Dictionary<string, string> With(string key, string value) => new() { [key] = value };
    static Dictionary<string, string> Named(string key, LookupItem item) =>
        new() { [key] = item.NameAr, [key + "En"] = item.NameEn };

    static Dictionary<string, string> Named(string key, LookupUnit? unit) => new()
    {
        [key] = unit?.NameAr ?? string.Empty,
        [key + "En"] = unit?.Name ?? string.Empty
    };

    // ---------------------------------------------------------------- main ---

    /// <summary>
    /// Recompute every open row from its cells and the current snapshot.
    /// <para>
    /// Under <see cref="ImportEvaluationMode.Persisting"/> a resolution that has not
    /// been stamped yet is stamped. Under any other mode a resolution that was never
    /// stamped, or no longer agrees with what was stamped, is reported as a changed
    /// target instead of being silently turned into a different write.
    /// </para>
    /// </summary>
    public static ImportEvaluation Evaluate(
        List<ImportWorkRow> rows, ImportLookups lookups,
        ImportEvaluationMode mode = ImportEvaluationMode.Persisting)
    {
        // Closed rows are neither revalidated nor counted in duplicate, collision or plan checks;
        // only open rows are evaluated.
        var open = rows.Where(r => r.IsOpen).ToList();

        // Reader problems come before the rules; a date problem on a held date
        // cell is dropped.
        foreach (var row in open)
        {
            // Problems are rebuilt from scratch on every evaluation, so a problem vanishes as soon
            // as its cause does; only the reader's verdicts carried in the resolution are
            // re-added.
            row.Problems = ImportRowValidator.Validate(row.Sheet, row.Cells, lookups);
            var fromReader = row.Resolution.ReaderProblems;
            if (fromReader is not null)
            {
                row.Problems.InsertRange(0, fromReader);
                // A held date cell keeps its value as written, so the reader's complaint about its
                // shape no longer applies.
                row.Problems.RemoveAll(p => p.Code == "IMPORT_DATE_INVALID" && row.DateHeld(p.ColumnId));
            }
        }

        // Products and ingredients are matched first: the duplicate checks and the recipe and lot
        // resolution below read the actions and targets set here.
        foreach (var cmd in open.Where(r => r.Sheet == "product")) EvaluateProduct(cmd, lookups, mode);
        foreach (var cap in open.Where(r => r.Sheet == "ingredient")) EvaluateIngredient(cap, lookups, mode);

        Duplicates(open.Where(r => r.Sheet == "product" && r.IsLive), "product.barcode", ImportMatcher.CodeKey);
        Duplicates(open.Where(r => r.Sheet == "product" && r.IsLive), "product.scaleCode",
            code => ImportMatcher.CodeKey(ScaleBarcode.NormalizeCode(code)));
        Duplicates(open.Where(r => r.Sheet == "product" && r.IsLive), "product.nameAr");
        Duplicates(open.Where(r => r.Sheet == "ingredient" && r.IsLive), "ingredient.sku", ImportMatcher.CodeKey);
        Duplicates(open.Where(r => r.Sheet == "ingredient" && r.IsLive), "ingredient.nameAr");
        // Runs after matching because it groups by the update targets that matching has just
        // assigned.
        SameRecordTwice(open);

        var recipes = open.Where(r => r.Sheet == "recipe" && r.IsLive).ToList();
        // A Recipe row names its dish and an ingredient. When the written
        // ingredient is unknown, the same row also names the ingredient to create.
        var added = new List<ImportWorkRow>();
        var dishRows = new SheetRows("product.nameAr", "product.nameEn");
        var ingredientRows = new SheetRows("ingredient.nameAr", "ingredient.nameEn");
        // The name index is built before any recipe is resolved, so a recipe can point at a
        // product or ingredient row that appears later in the workbook.
        foreach (var row in open.Where(r => r.IsLive))
        {
            if (row.Sheet == "product") dishRows.Add(row);
            else if (row.Sheet == "ingredient") ingredientRows.Add(row);
        }
        foreach (var line in recipes)
        {
            ResolveDish(line, dishRows, lookups, mode);
            ResolveIngredient(line, ingredientRows, lookups, added, mode);
        }

        // An ingredient row a recipe created, that no recipe names any longer and
        // the writer never touched, leaves the draft.
        var named = recipes.Select(r => Key(r.Cell("recipe.ingredient"))).ToHashSet();
        // Only created rows the writer never edited or confirmed may disappear; any touched row
        // stays even when no recipe names it now.
        var ephemeral = open.Where(r => r.Sheet == "ingredient"
            && r.Resolution is { FromRecipe: true, UnitConfirmed: false, Edited: false }
            && !named.Contains(Key(r.Cell("ingredient.nameAr"))))
            .ToList();
        foreach (var row in ephemeral) rows.Remove(row);
        foreach (var row in added)
        {
            rows.Add(row);
            // The created row's unit is taken from the recipe and still needs
            // the writer's confirmation.
            row.Add("ingredient.unit", "IMPORT_NEW_INGREDIENT_UNIT", null, false);
        }

        // Product rows are indexed for lots only when some live lot exists, which keeps the index
        // empty otherwise.
        var lots = open.Any(r => r.Sheet == "lot" && r.IsLive)
            ? open.Where(r => r.Sheet == "product" && r.IsLive)
            : [];
        var productRows = new LotProductRows(lots);
        foreach (var lot in open.Where(r => r.Sheet == "lot" && r.IsLive))
        {
            ResolveLotProduct(lot, productRows, lookups, mode);
            CheckLotDate(lot, lookups, mode);
        }

        // The plan covers the open rows and what this draft names as new, without
        // the created ingredients that were dropped above.
        var live = open
            .Concat(added)
            .Except(ephemeral)
            .ToList();
        // The plan is built after every identity has been resolved and stamped, so it reflects the
        // same targets the checks below read.
        var changes = ImportChangeSet.Build(live, lookups);
        CrossRowChecks(live, changes, lookups, productRows);
        // Unit facts are stamped from the plan, so this must follow ImportChangeSet.Build.
        StampUnits(live, changes, lookups, mode);

        // A created ingredient whose unit is unconfirmed still asks for it.
        foreach (var row in live)
        {
            // Repeated for rows carried over from an earlier evaluation: their problems were
            // rebuilt above and would otherwise lose this prompt until the unit is confirmed.
            if (row.Sheet == "ingredient" && row.Resolution is { FromRecipe: true, UnitConfirmed: false })
                row.Add("ingredient.unit", "IMPORT_NEW_INGREDIENT_UNIT", null, false);
            // Warnings alone leave a row ready; any non-warning problem blocks it. A skipped row
            // is skipped whatever its problems.
            row.Status = row.Action == "skip" ? "skipped"
                : row.Problems.Any(p => !p.Warning) ? "problem" : "ready";
        }
        return new ImportEvaluation(added, ephemeral, changes);
    }

    /// <summary>
    /// One of the three kinds of row value a loaded draft carries.
    /// <list type="bullet">
    ///   <item>the decision the writer made — the action, the update's target, the
    ///         "this one" pick, the unit confirmation;</item>
    ///   <item>a value the reader decided because reading the workbook does not
    ///         decide it alone — a date in the exporter's shape, an ingredient the
    ///         import creates;</item>
    ///   <item>and the answers. Stamps, versions and what was resolved from an
    ///         existing item are recomputed from the database every time.</item>
    /// </list></summary>
    public static void ApplyEdit(ImportWorkRow row, Dictionary<string, string>? cells, string? action,
        Guid? targetId, bool? confirmUnit, ImportLookups lookups, ImportAccess access)
    {
        var resolution = row.Resolution;
        if (cells is not null)
        {
            var sheet = ImportColumns.Sheet(row.Sheet);
            var needsLinks = false;
            var nameChanged = false;
            // Edited columns are remembered so the reader's own verdict on one of
            // them can be withdrawn. A cell edited to a valid value must not keep
            // the date rule from an earlier reading. The reader's verdicts on the
            // columns the writer did not touch are left exactly as read.
            var edited = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (id, value) in cells)
            {
                var column = sheet.Columns.FirstOrDefault(c => c.Id == id);
                // Unknown columns and cells the caller may not edit are ignored silently and do
                // not count as edited.
                if (column is null || !access.CanEditCell(row.Sheet, column)) continue;
                edited.Add(id);
                // Blank or whitespace-only input clears the cell to null rather than storing an
                // empty string.
                row.Cells[id] = value is not null && ImportCells.TrimCell(value) is { Length: > 0 } trimmed
                    ? trimmed : null;
                // Any of these cells feeds matching, so changing one drops the stamped target
                // below and the row is matched again.
                nameChanged |= id is "product.nameAr" or "product.nameEn" or "ingredient.sku"
                    or "product.barcode" or "ingredient.nameAr" or "ingredient.nameEn"
                    or "recipe.dish" or "lot.product";
                // An update link is only meaningful against the values it was made
                // against. Editing any of those cells may change which target the
                // same workbook values mean, so the resolution is made again from
                // scratch. An unchanged resubmission keeps the link exactly.
                needsLinks |= id == "recipe.ingredient";
                // Writing the unit cell is itself the writer's confirmation of it.
                if (id == "ingredient.unit") resolution = resolution with { UnitConfirmed = true };
                // The preview's unit facts describe this instant; the next edit
                // has to earn new ones.
                if (id is "recipe.unit" or "ingredient.unit" or "product.soldBy" or "lot.product")
                    resolution = resolution with { Units = null };
                if (id == "product.category") resolution = resolution with { CategoryId = null };
                // A changed name makes the reference a creation. A by-barcode
                // reference keeps its name, which is only a check.
                if (id == "product.nameAr" && !resolution.OldStockRow)
                    resolution = resolution with { ProductReference = false };
                if (id == "product.barcode") resolution = resolution with { ReferenceBarcode = false };
            }

            // A reader verdict is about the value the reader read. The moment the
            // writer changes a value, that verdict is no longer a fact and must
            // not survive. It is withdrawn even when the cell was edited to
            // exactly what it was read as.
            resolution = resolution with
            {
                ReaderProblems = resolution.ReaderProblems?.Where(p => !edited.Contains(p.ColumnId)).ToList()
            };
            // Marks the row as the writer's, which also keeps a recipe-created ingredient from
            // being dropped as ephemeral.
            resolution = resolution with { Edited = true };
            if (nameChanged)
                resolution = resolution with
                {
                    TargetId = null, TargetVersion = null, TargetFingerprint = null, Candidates = null,
                    ActionChosen = false, DishStamped = false, DishRowId = null, Matched = false
                };
            // A lot's stamped item follows its product, so renaming the lot's product also clears
            // the item stamp.
            if (needsLinks || (nameChanged && row.Sheet == "lot"))
                resolution = resolution with
                {
                    IngredientStamped = false, IngredientId = null, IngredientVersion = null, IngredientRowId = null
                };
        }
        if (confirmUnit == true) resolution = resolution with { UnitConfirmed = true };
        // Any action other than skip on a lot is turned into create; targetId picks the lot's
        // product, not an update target.
        if (action is not null && row.Sheet == "lot" && action != "skip")
        {
            // A lot always creates. The chosen product, when it is active, is
            // stamped together with the item it stocks.
            var product = targetId is { } id && lookups.Index.Product(id) is { IsActive: true } p
                ? p : null;
            var subject = product?.InventoryItemId is { } made ? lookups.Index.Item(made) : null;
            row.Action = "create";
            resolution = resolution with
            {
                ActionChosen = true, Candidates = null, Units = null,
                DishStamped = product is not null,
                TargetId = product?.Id, TargetVersion = product?.Version, TargetFingerprint = null,
                DishRowId = null,
                IngredientStamped = product is not null,
                IngredientId = subject?.Id, IngredientVersion = subject?.Version, IngredientRowId = null,
            };
        }
        else if (action is not null)
        {
            row.Action = action;
            // The cached unit facts and category pick belong to the previous action and are
            // re-derived on the next evaluation.
            resolution = resolution with { ActionChosen = true, Units = null, CategoryId = null };
            if (action == "update")
            {
                // An explicit pick wins; otherwise keep the resolved target.
                var keep = targetId ?? resolution.TargetId;
                resolution = resolution with
                {
                    TargetId = keep,
                    TargetVersion = keep is null ? null
                        : row.Sheet == "product" ? lookups.Index.Product(keep.Value)?.Version
                        : lookups.Index.Item(keep.Value)?.Version
                };
            }
            else if (action == "create")
                resolution = resolution with
                {
                    TargetId = null, TargetVersion = null, TargetFingerprint = null, DishStamped = false,
                    DishRowId = null,
                    IngredientStamped = false, IngredientId = null, IngredientVersion = null, IngredientRowId = null,
                };
        }
        row.Resolution = resolution;
    }

    /// <summary>Whether the row is linked to another row of the draft that has been written.</summary>
    public static bool PointsAtWritten(ImportWorkRow row, IReadOnlyDictionary<Guid, ImportRowOutcome> outcomes) =>
        (row.Resolution.IngredientRowId is { } ingredientRow && outcomes.ContainsKey(ingredientRow))
        || (row.Resolution.DishRowId is { } dishRow && outcomes.ContainsKey(dishRow));

    /// <summary>
    /// Rows that stay in the draft and were linked to a row that has now been
    /// written are re-stamped against the records that row produced.
    /// </summary>
    public static void RestampCommitted(IEnumerable<ImportWorkRow> staying,
        IReadOnlyDictionary<Guid, ImportRowOutcome> outcomes, ImportLookups after)
    {
        // Only rows linked to a row written in this commit are touched; every other resolution
        // stays exactly as stamped.
        foreach (var row in staying.Where(r => PointsAtWritten(r, outcomes)))
        {
            var resolution = row.Resolution;
            if (resolution.IngredientRowId is { } ingredientRow
                && outcomes.TryGetValue(ingredientRow, out var ingredientOutcome)
                && ingredientOutcome.ItemId is { } itemId)
            {
                // The new item may be missing from the after snapshot; the version is then null
                // and the next evaluation reports drift.
                var item = after.Items.FirstOrDefault(i => i.Id == itemId);
                resolution = resolution with
                {
                    IngredientId = itemId, IngredientVersion = item?.Version, IngredientRowId = null
                };
            }
            if (resolution.DishRowId is { } dishRow
                && outcomes.TryGetValue(dishRow, out var dishOutcome)
                && dishOutcome.RecordId is { } recordId)
            {
                var product = after.Index.Product(recordId);
                resolution = resolution with
                {
                    TargetId = recordId, TargetFingerprint = product?.RecipeFingerprint,
                    TargetVersion = product?.Version, DishRowId = null
                };
                // A lot follows its product row to the item that row created, so both stamps move
                // together.
                if (row.Sheet == "lot" && dishOutcome.ItemId is { } lotItemId)
                    resolution = resolution with
                    {
                        IngredientStamped = true, IngredientId = lotItemId,
                        IngredientVersion = after.Index.Item(lotItemId)?.Version
                    };
            }
            row.Resolution = resolution;
        }
    }

    // ------------------------------------------------------ duplicate files ---

    /// <summary>
    /// Barcodes and plain names. Two rows with the same printed barcode write the
    /// same Barcode row; the name is the first thing a cashier types.
    /// </summary>
    static void Duplicates(IEnumerable<ImportWorkRow> rows, string columnId,
        Func<string?, string>? keyOf = null)
    {
        Func<string?, string>? keyer = keyOf;
        // Names compare through ImportMatcher.Key; codes pass their own normalizer, so spacing or
        // case differences still collide.
        keyer ??= Key;
        // Empty cells never count as duplicates of one another.
        foreach (var group in rows
            .Where(r => r.Cell(columnId) is not null)
            .GroupBy(r => keyer(r.Cell(columnId)))
            .Where(g => g.Count() > 1))
            foreach (var row in group)
                row.Add(columnId, "IMPORT_DUPLICATE_IN_FILE", With("value", row.Cell(columnId)!), false);
    }

    /// <summary>
    /// The same record updated twice in one workbook: two rows updating one record
    /// compare against the same stored version, so the second row would silently
    /// overwrite the first — that must refuse instead.
    /// </summary>
    static void SameRecordTwice(List<ImportWorkRow> open)
    {
        // Recipe rows are excluded: several recipe lines legitimately share one dish as target.
        foreach (var group in open
            .Where(r => r.IsLive && r.Action == "update" && r.Resolution.TargetId is not null
                && r.Sheet != "recipe")
            .GroupBy(r => (r.Sheet, Id: r.Resolution.TargetId!.Value))
            .Where(g => g.Count() > 1))
            foreach (var row in group)
            {
                var column = row.Sheet == "product" ? "product.nameAr" : "ingredient.nameAr";
                row.Add(column, "IMPORT_DUPLICATE_IN_FILE", With("value", row.Cell(column) ?? string.Empty), false);
            }
    }

    // ----------------------------------------------------------- matching ---

    /// <summary>
    /// Adopt a match. Under <see cref="ImportEvaluationMode.Persisting"/> a row that
    /// was never matched takes a single match as its update target. Otherwise, or
    /// once the row has been matched, a single or ambiguous match that appears is
    /// reported as a changed target rather than redirecting the row.
    /// </summary>
    static void ApplyMatch(ImportWorkRow row, ImportMatch match, string columnId,
        Func<Guid, uint?> versionOf, ImportEvaluationMode mode)
    {
        var resolution = row.Resolution;
        if (resolution.ActionChosen) return;

        // An explicitly chosen target is authoritative for the pair — the file's
        // text is only a check
        if (resolution.TargetId is not null) return;
        // A row is redirected to a fresh match only on its first persisting evaluation; after
        // that, or in the UI view, any match that appears is surfaced as a changed target and the
        // row keeps its current plan.
        var adopt = resolution.Matched || mode != ImportEvaluationMode.Persisting;
        switch (match.Kind)
        {
            case ImportMatchKind.Single:
                if (adopt)
                {
                    // The candidate is offered without touching Action or TargetId, so the write
                    // stays what was previewed until the writer picks it.
                    row.Resolution = resolution with { Candidates = [match.TargetId!.Value] };
                    row.Add(columnId, "IMPORT_TARGET_CHANGED");
                }
                else
                {
                    // First persisting evaluation: a unique match becomes the update target, with
                    // its version stamped so a later change to that record is caught as drift.
                    row.Action = "update";
                    row.Resolution = resolution with
                    {
                        Matched = true, TargetId = match.TargetId,
                        TargetVersion = versionOf(match.TargetId!.Value), Candidates = null
                    };
                }
                break;
            // Only the first sighting of an ambiguity is reported as a change; once Candidates is
            // set, the next arm reports it as an open ambiguity instead.
            case ImportMatchKind.Ambiguous when adopt && resolution.Candidates is null:
                row.Resolution = resolution with { Candidates = match.Candidates };
                row.Add(columnId, "IMPORT_TARGET_CHANGED");
                break;
            case ImportMatchKind.Ambiguous:
                row.Resolution = resolution with { Matched = true, Candidates = match.Candidates };
                row.Add(columnId, "IMPORT_MATCH_AMBIGUOUS", With("count", match.Candidates.Count.ToString()), false);
                break;
            default:
                // No match means the row creates. Matched is set so a record appearing later with
                // this name is reported, not silently adopted.
                row.Action = "create";
                row.Resolution = resolution with { Matched = true, Candidates = null };
                break;
        }
    }

    static void EvaluateProduct(ImportWorkRow row, ImportLookups lookups, ImportEvaluationMode mode)
    {
        var index = lookups.Index;
        // The reference is the resolution's, not the cells': a name written to
        // plead the case changes none of what the row refers to.
        var match = row.Resolution.ProductReference
            ? ImportMatcher.ProductByReference(index, row.Cell("product.barcode"),
                row.Cell("product.nameAr"), row.Cell("product.nameEn"))
            : ImportMatcher.Product(index, row.Cell("product.barcode"),
                row.Cell("product.nameAr"), row.Cell("product.nameEn"));
        // Index.Product is dereferenced without a null check, so the matcher is relied on to
        // return only ids present in the index.
        ApplyMatch(row, match, "product.nameAr", id => index.Product(id).Version, mode);
        if (row.Action == "skip") return;
        // An update keeps the stored category and price, so neither is required.
        if (row.Action == "update")
            row.Problems.RemoveAll(p => p.Code == "IMPORT_REQUIRED"
                && p.ColumnId is "product.category" or "product.price");

        var target = row.Action == "update" && row.Resolution.TargetId is { } updated
            ? index.Product(updated) : null;
        // Once an existing target is selected, the barcode the reference was read
        // with is dropped.
        if (target is not null && row.Resolution.ReferenceBarcode)
        {
            // The barcode served only to find the target; keeping it would rewrite the target's
            // barcode on update.
            row.Cells["product.barcode"] = null;
            row.Resolution = row.Resolution with { ReferenceBarcode = false };
        }
        // The row was matched against the file's text; the record may have changed
        // since (renamed, archived, or linked to something else). Name the change.
        if (row.Action == "update" && row.Resolution.TargetId is not null
            && (target is null || !target.IsActive
                || target.Version != row.Resolution.TargetVersion))
            row.Add("product.nameAr", "IMPORT_TARGET_CHANGED");

        // The category is looked up by name. Names are not unique, so one that
        // matches twice is waiting for an answer.
        if (row.Cell("product.category") is { } categoryName)
        {
            // A stored category pick is kept while that category exists; it is cleared only by
            // editing the category cell or choosing an action.
            if (row.Resolution.CategoryId is { } chosen)
            {
                if (index.Category(chosen) is null)
                    row.Add("product.category", "IMPORT_TARGET_CHANGED");
            }
            else
            {
                var named = index.CategoriesNamed(categoryName);
                // Zero matches adds nothing here; a single match is stamped so a later identically
                // named category cannot change the pick.
                if (named.Count == 1)
                    row.Resolution = row.Resolution with { CategoryId = named[0].Id };
                else if (named.Count > 1)
                    row.Add("product.category", "IMPORT_CATEGORY_AMBIGUOUS",
                        new()
                        {
                            ["count"] = named.Count.ToString(),
                            ["names"] = string.Join("، ", named.Select(CategoryLabel))
                        }, false);
            }
        }

        if (row.Cell("product.barcode") is { } barcode
            && index.ActiveProductsByBarcode(barcode).Any(p => p.Id != target?.Id))
            row.Add("product.barcode", "IMPORT_BARCODE_TAKEN", With("value", barcode));
        if (ScaleBarcode.NormalizeCode(row.Cell("product.scaleCode")) is { } scaleCode
            && index.ActiveProductsByScaleCode(scaleCode).Any(p => p.Id != target?.Id))
            row.Add("product.scaleCode", "IMPORT_SCALE_CODE_TAKEN", With("value", scaleCode));

        // Opening stock is read here, where the target is already known: an item
        // that already has stock must be adjusted, not opened a second time.
        if (ImportRowValidator.Number(row.Cells, "product.openingQuantity") is not { } quantity)
            return;
        if (target?.HasRecipe == true)
            row.Add("product.openingQuantity", "IMPORT_RECIPE_AND_DIRECT");
        if (target?.IsTimed == true)
            row.Add("product.openingQuantity", "IMPORT_TIMED_INVALID");
        // An item the target does not already stock is created in the base unit
        // its sale settings name.
        var item = target?.InventoryItemId is { } itemId ? index.Item(itemId) : null;
        CheckStock(row, "product.openingQuantity", item, quantity, lookups);
        // With no existing item, the unit of the item to be created must exist, e.g. a product
        // sold by weight needs its weight base unit in the unit list.
        if (target?.InventoryItemId is null)
        {
            var (sale, _, _) = ImportChangeSet.EffectiveSale(row, target);
            var unitName = ImportRules.BaseUnitNameFor(sale);
            if (lookups.FindUnit(unitName) is null)
                row.Add("product.openingQuantity", "IMPORT_UOM_NOT_FOUND",
                    new() { ["value"] = unitName, ["allowed"] = lookups.AllowedUnits()});
        }
    }

    static void EvaluateIngredient(ImportWorkRow row, ImportLookups lookups, ImportEvaluationMode mode)
    {
        var index = lookups.Index;
        var match = ImportMatcher.Item(index, row.Cell("ingredient.sku"),
            row.Cell("ingredient.nameAr"), row.Cell("ingredient.nameEn"));
        ApplyMatch(row, match, "ingredient.nameAr", id => index.Item(id).Version, mode);
        if (row.Action == "skip") return;

        var target = row.Action == "update" && row.Resolution.TargetId is { } updated
            ? index.Item(updated) : null;
        // The same drift rule as products: a missing, inactive or re-versioned target is a changed
        // target.
        if (row.Action == "update" && row.Resolution.TargetId is not null
            && (target is null || !target.IsActive
                || target.Version != row.Resolution.TargetVersion))
            row.Add("ingredient.nameAr", "IMPORT_TARGET_CHANGED");
        if (row.Cell("ingredient.sku") is { } sku
            && index.ItemsBySku(sku).Any(i => i.Id != target?.Id))
            row.Add("ingredient.sku", "IMPORT_SKU_EXISTS", With("value", sku));
        if (row.Cell("ingredient.barcode") is { } barcode
            && index.ItemsByBarcode(barcode).Any(i => i.Id != target?.Id))
            row.Add("ingredient.barcode", "IMPORT_BARCODE_TAKEN", With("value", barcode));

        // The unit cannot be changed on an existing item.
        if (target is not null && lookups.FindUnit(row.Cell("ingredient.unit")) is { } unit
            && unit.Id != target.BaseUomId)
            row.Add("ingredient.unit", "IMPORT_UNIT_DIFFERS", Named("unit", lookups.UnitById(target.BaseUomId)));

        // The settings of an existing item are locked: an update row does not
        // change an item's type, tracking mode or costing method.
        if (target is not null)
        {
            Locked(row, "ingredient.itemType", ImportRules.ItemTypes, target.ItemType);
            Locked(row, "ingredient.tracking", ImportRules.TrackingModes, target.TrackingMode);
            Locked(row, "ingredient.costing", ImportRules.CostingMethods, target.CostingMethod);
        }

        if (ImportRowValidator.Number(row.Cells, "ingredient.openingQuantity") is { } quantity)
            CheckStock(row, "ingredient.openingQuantity", target, quantity, lookups);
    }

    // ------------------------------------------------- recipe and lot targets ---

    static string CategoryLabel(LookupCategory c) =>
        string.IsNullOrWhiteSpace(c.NameEn) || c.NameEn == c.NameAr ? c.NameAr : $"{c.NameAr} ({c.NameEn})";

    /// <summary>A written setting of an existing item that differs from the stored one is refused.</summary>
    static void Locked(ImportWorkRow row, string columnId, HashSet<string> set, string current)
    {
        if (row.Cell(columnId) is not { } written) return;
        // A written value is mapped through the column's choices and canonical spelling before
        // comparing, and compared without case.
        var chosen = ImportRules.Canonical(set,
            ImportRowValidator.Choice(ImportColumns.Ingredients.Column(columnId), written) ?? written);
        if (!string.Equals(chosen, current, StringComparison.OrdinalIgnoreCase))
            row.Add(columnId, "IMPORT_ITEM_SETTINGS_LOCKED", With("value", current), false);
    }

    /// <summary>
    /// An item a row will stock already has stock. It must be adjusted where it
    /// stands now, so it is named, not opened a second time. A serial-tracked item
    /// has no opening stock at all: its lots carry the quantities.
    /// Only the names are attached, never the number or the value.
    /// </summary>
    static void CheckStock(ImportWorkRow row, string columnId, LookupItem? item, decimal quantity,
        ImportLookups lookups)
    {
        // A zero or negative quantity opens nothing, so there is nothing to collide with.
        if (item is null || quantity <= 0) return;
        if (item.TrackingMode == "Serial")
        {
            row.Add(columnId, "IMPORT_SERIAL_TRACKED", Named("value", item), false);
            return;
        }
        // Any non-zero stock, including negative, counts as already stocked.
        if (lookups.StockInStore.TryGetValue(item.Id, out var stocked) && stocked != 0)
            row.Add(columnId, "IMPORT_ALREADY_STOCKED", Named("value", item), false);
    }

    /// <summary>The live rows of one sheet of the draft, found by name or by update target.</summary>
    sealed class SheetRows
    {
        readonly string nameArColumn, nameEnColumn;
        readonly List<ImportWorkRow> rows = [];
        readonly Dictionary<string, int> byName = new(StringComparer.Ordinal);
        readonly Dictionary<Guid, int> byTarget = [];

        public SheetRows(string nameArColumn, string nameEnColumn)
        {
            this.nameArColumn = nameArColumn;
            this.nameEnColumn = nameEnColumn;
        }

        public void Add(ImportWorkRow row)
        {
            var index = rows.Count;
            rows.Add(row);
            foreach (var name in new[] { Key(row.Cell(nameArColumn)), Key(row.Cell(nameEnColumn)) })
                if (name.Length > 0) byName.TryAdd(name, index);
            if (row.Action == "update" && row.Resolution.TargetId is { } target)
                byTarget.TryAdd(target, index);
        }

        /// <summary>The earliest row that carries the name or updates the target.</summary>
        public ImportWorkRow? Find(string name, Guid? target)
        {
            // int.MaxValue marks no hit; taking the minimum index returns whichever of the name
            // hit and the target hit came earlier in the workbook.
            var row = int.MaxValue;
            if (Key(name) is { Length: > 0 } key && byName.TryGetValue(key, out var named))
                row = named;
            if (target is not null && byTarget.TryGetValue(target.Value, out var updated))
                row = Math.Min(row, updated);
            return row == int.MaxValue ? null : rows[row];
        }
    }

    /// <summary>
    /// A recipe names a dish by its name. When that name is a product row of this
    /// draft, the Recipe row belongs to that row; otherwise it belongs to the
    /// existing product of that name. The identity is stamped once and re-checked
    /// on every later evaluation.
    /// </summary>
    static void ResolveDish(ImportWorkRow row, SheetRows dishRows, ImportLookups lookups, ImportEvaluationMode mode)
    {
        var name = row.Cell("recipe.dish") ?? string.Empty;
        if (name.Length == 0) return;
        var match = ImportMatcher.ProductByName(lookups.Index, name);
        // The existing match's id is passed so a draft row updating that product is found even
        // when written under another name.
        var sheet = dishRows.Find(name, match.Kind == ImportMatchKind.Single ? match.TargetId : null);
        // A draft row that creates has no target id; the link is then held by DishRowId alone.
        var target = sheet is not null
            ? sheet.Action == "update" ? sheet.Resolution.TargetId : null
            : match.Kind == ImportMatchKind.Single ? match.TargetId : null;
        var targetRow = sheet?.Id;
        if (sheet is null && match.Kind == ImportMatchKind.None)
            row.Add("recipe.dish", "IMPORT_RECIPE_DISH_UNKNOWN", With("value", name), false);
        // Ambiguous and no live matching row: there is no target yet.
        if (sheet is null && match.Kind == ImportMatchKind.Ambiguous)
            row.Add("recipe.dish", "IMPORT_MATCH_AMBIGUOUS", With("count", match.Candidates.Count.ToString()), false);

        var product = target is { } id ? lookups.Index.Product(id) : null;
        if (product?.InventoryItemId is not null)
            row.Add("recipe.dish", "IMPORT_RECIPE_AND_DIRECT", With("value", name), false);
        if (product?.IsTimed == true)
            row.Add("recipe.dish", "IMPORT_TIMED_INVALID");
        var resolution = row.Resolution;
        // No dish found means nothing to stamp: a row with neither target nor target row returns
        // unstamped after reporting.
        var changed = target is not null || targetRow is not null;
        if (!resolution.DishStamped)
        {
            if (changed && mode != ImportEvaluationMode.Persisting)
                row.Add("recipe.dish", "IMPORT_TARGET_CHANGED");
            else if (changed)
                row.Resolution = resolution with
                {
                    DishStamped = true, TargetId = target, DishRowId = targetRow,
                    TargetFingerprint = product?.RecipeFingerprint
                };
            return;
        }
        // A stamped dish is rechecked on identity, draft row and recipe fingerprint, so a recipe
        // changed since stamping counts as drift.
        if (resolution.TargetId != target || resolution.DishRowId != targetRow
            || (product is not null && resolution.TargetFingerprint != product.RecipeFingerprint))
            row.Add("recipe.dish", "IMPORT_TARGET_CHANGED");
    }

    /// <summary>An ingredient named by a Recipe row that is not in the system is created the way the recipe screen creates it — the name is the whole definition.</summary>
    static void ResolveIngredient(ImportWorkRow row, SheetRows ingredientRows, ImportLookups lookups,
        List<ImportWorkRow> added, ImportEvaluationMode mode)
    {
        var name = row.Cell("recipe.ingredient") ?? string.Empty;
        if (name.Length == 0) return;
        var match = ImportMatcher.ItemByName(lookups.Index, name);
        var sheet = ingredientRows.Find(name, match.Kind == ImportMatchKind.Single ? match.TargetId : null);
        // Ambiguous and no live ingredient row to point at: there is nothing to
        // create and nothing to stamp — refuse here, on the cell the writer reads.
        if (sheet is null && match.Kind == ImportMatchKind.Ambiguous)
        {
            row.Add("recipe.ingredient", "IMPORT_MATCH_AMBIGUOUS", With("count", match.Candidates.Count.ToString()), false);
            return;
        }
        var target = sheet is not null
            ? sheet.Action == "update" ? sheet.Resolution.TargetId : null
            : match.Kind == ImportMatchKind.Single ? match.TargetId : null;
        if (sheet is null && match.Kind == ImportMatchKind.None)
        {
            // The created row reuses the recipe row's source row number, so problems on it point
            // back to the line that named it.
            sheet = ImportWorkRow.New("ingredient", row.SourceRow,
                new() { ["ingredient.nameAr"] = name, ["ingredient.unit"] = row.Cell("recipe.unit") });
            sheet.Resolution = new ImportRowResolution { FromRecipe = true, UnitConfirmed = false };
            sheet.Problems = ImportRowValidator.ValidateIngredient(sheet.Cells, lookups);
            added.Add(sheet);
            // Registered at once so later recipe lines naming the same ingredient link to this row
            // instead of creating another.
            ingredientRows.Add(sheet);
        }
        var existing = target is { } id ? lookups.Index.Item(id) : null;
        if (existing?.TrackingMode == "Serial")
            row.Add("recipe.ingredient", "IMPORT_SERIAL_TRACKED", Named("value", existing));
        // the Recipe unit in force
        var unit = lookups.FindUnit(row.Cell("recipe.unit"));
        // For a new ingredient the recipe's own unit is the fallback base unit, which always
        // passes the group check.
        var baseUnit = existing is not null ? lookups.UnitById(existing.BaseUomId)
            : lookups.FindUnit(sheet?.Cell("ingredient.unit")) ?? unit;
        if (unit is not null && baseUnit is not null && !UnitGroups.Same(unit.Group, baseUnit.Group))
            row.Add("recipe.unit", "IMPORT_UOM_GROUP_MISMATCH",
                new() { ["value"] = unit.NameAr, ["valueEn"] = unit.Name, ["allowed"] = lookups.AllowedUnits(lookups.Units.Where(u => UnitGroups.Same(u.Group, baseUnit.Group)))});

        var resolution = row.Resolution;
        var targetRow = sheet?.Id;
        // Unlike the dish, the ingredient is stamped even when nothing was found, pinning a null
        // target.
        if (!resolution.IngredientStamped)
        {
            if (mode != ImportEvaluationMode.Persisting)
                row.Add("recipe.ingredient", "IMPORT_TARGET_CHANGED");
            else
                row.Resolution = resolution with
                {
                    IngredientStamped = true, IngredientId = target, IngredientVersion = existing?.Version,
                    IngredientRowId = targetRow
                };
            return;
        }
        // The version check catches an existing ingredient changed since the recipe was stamped.
        if (resolution.IngredientId != target || resolution.IngredientRowId != targetRow
            || (existing is not null && resolution.IngredientVersion != existing.Version))
            row.Add("recipe.ingredient", "IMPORT_TARGET_CHANGED");
    }

    // ------------------------------------------------------- lots' products ---

    /// <summary>
    /// Resolve a lot's product: a Product row this very draft creates or updates
    /// counts; anything else is queried. Identity is stamped once, the way a recipe
    /// stamps its ingredient, and re-checked on every later evaluation.
    /// </summary>
    static void ResolveLotProduct(ImportWorkRow row, LotProductRows productRows,
        ImportLookups lookups, ImportEvaluationMode mode)
    {
        var name = row.Cell("lot.product") ?? string.Empty;
        if (name.Length == 0) return;
        var resolution = row.Resolution;
        ImportWorkRow? sheet = null;
        Guid? target;
        // A lot stamped against a draft row follows that row; if the row is no longer live the
        // link is broken.
        if (resolution.DishStamped && resolution.DishRowId is { } stampedRow)
        {
            sheet = productRows.Row(stampedRow);
            if (sheet is null)
            {
                row.Add("lot.product", "IMPORT_TARGET_CHANGED");
                return;
            }
            target = sheet.Action == "update" ? sheet.Resolution.TargetId : null;
        }
        else if (resolution.DishStamped) target = resolution.TargetId;
        else
        {
            var identities = productRows.Identities(name, lookups);
            if (identities.Count == 0)
            {
                row.Add("lot.product", "IMPORT_LOT_PRODUCT_UNKNOWN", With("value", name));
                return;
            }
            if (identities.Count > 1)
            {
                // The name means more than one product. When every row of this
                // draft it names has a target, the writer is shown the candidates.
                if (identities.Rows.All(p => p.Resolution.TargetId is not null))
                {
                    // Only fully targeted rows can be offered as choices; the draft rows' targets
                    // and other existing products are merged without repeats.
                    row.Resolution = resolution with
                    {
                        Candidates = identities.Rows.Select(p => p.Resolution.TargetId!.Value)
                            .Concat(identities.Others).Distinct().ToList()
                    };
                    row.Add("lot.product", "IMPORT_LOT_PRODUCT_AMBIGUOUS");
                }
                else row.Add("lot.product", "IMPORT_LOT_PRODUCT_AMBIGUOUS_ROWS", With("value", name));
                return;
            }
            sheet = identities.Rows.FirstOrDefault();
            // Exactly one identity here: a draft row when one exists, otherwise the single
            // existing product.
            target = sheet is null ? identities.Others[0]
                : sheet.Action == "update" ? sheet.Resolution.TargetId : null;
        }
        var existing = target is { } id ? lookups.Index.Product(id) : null;
        if (target is not null && (existing is null || !existing.IsActive))
        {
            row.Add("lot.product", "IMPORT_TARGET_CHANGED");
            return;
        }
        if (existing?.HasRecipe == true) row.Add("lot.product", "IMPORT_RECIPE_AND_DIRECT", With("value", name));
        if (existing?.IsTimed == true) row.Add("lot.product", "IMPORT_TIMED_INVALID");

        var item = existing?.InventoryItemId is { } itemId ? lookups.Index.Item(itemId) : null;
        if (item is not null)
        {
            // A quantity of 1 only triggers the stock check; the lot's real quantity is not used.
            CheckStock(row, "lot.quantity", item, 1, lookups);
            // A lot is a unit of one batch- or serial-tracked item.
            if (item.TrackingMode is not ("Serial" or "Batch"))
                row.Add("lot.product", "IMPORT_LOT_ITEM_NOT_BATCH", Named("value", item));
        }
        else
        {
            // The lot of a product without an item shares the item that product
            // creates, so its unit is the base unit the product's sale names.
            var sale = sheet is null
                ? existing?.SoldBy ?? ProductSoldBy.Unit
                : ImportChangeSet.EffectiveSale(sheet, existing).Item1;
            var unit = ImportRules.BaseUnitNameFor(sale);
            if (lookups.FindUnit(unit) is null)
                row.Add("lot.quantity", "IMPORT_UOM_NOT_FOUND",
                    new() { ["value"] = unit, ["allowed"] = lookups.AllowedUnits()});
        }

        ImportRowResolution Stamped() => resolution with
        {
            DishStamped = true, TargetId = target, TargetVersion = existing?.Version,
            DishRowId = sheet?.Id, Candidates = null,
            IngredientStamped = true, IngredientId = item?.Id, IngredientVersion = item?.Version
        };

        if (!resolution.DishStamped)
        {
            if (mode == ImportEvaluationMode.Persisting) row.Resolution = Stamped();
            else row.Add("lot.product", "IMPORT_TARGET_CHANGED");
            return;
        }
        // A lot linked to a draft row is restamped on every persisting pass, since that row's
        // target may move until it is written.
        if (sheet is not null && mode == ImportEvaluationMode.Persisting)
        {
            row.Resolution = Stamped();
            return;
        }
        // The target being versioned catches an item changed in the meantime —
        // and a sale product archived since.
        if (resolution.TargetId != target
            || (existing is not null && resolution.TargetVersion != existing.Version)
            || resolution.IngredientId != item?.Id
            || (item is not null && resolution.IngredientVersion != item.Version))
            row.Add("lot.product", "IMPORT_TARGET_CHANGED");
    }

    static void CheckLotDate(ImportWorkRow row, ImportLookups lookups, ImportEvaluationMode mode)
    {
        var date = ImportCells.ReadDate(row.Cell("lot.expiryDate"));
        // Only a readable date that is not held is normalised and checked; other shapes are left
        // to the validator.
        if (date.Kind != ImportDateKind.Date || row.DateHeld("lot.expiryDate")) return;
        // Persisting rewrites the cell to the canonical yyyy-MM-dd.
        if (mode == ImportEvaluationMode.Persisting) row.Cells["lot.expiryDate"] = date.Canonical;
        // A date that has already passed is only a warning.
        if (lookups.Today is { } today && BusinessCalendar.IsExpired(date.Stored, today))
            row.Add("lot.expiryDate", "IMPORT_LOT_EXPIRED", With("date", date.Canonical), true);
    }

    /// <summary>
    /// Lots against the rest of the draft: the same batch number twice in one
    /// item, an opening stock on the item a lot also stocks, and a lot of a
    /// product that the draft gives a recipe.
    /// </summary>
    static void LotChecks(List<ImportWorkRow> rows, ImportChangeSet changes, ImportLookups lookups,
        Dictionary<Guid, ImportWorkRow> byId, LotProductRows lotProducts)
    {
        var lots = rows.Where(r => r.Sheet == "lot" && r.IsLive).ToList();
        if (lots.Count == 0) return;

        // A batch number is the identity of the unit it names within the item
        // the lot joins. Two rows of one workbook writing the same one collide.
        foreach (var group in lots.Where(r => r.Cell("lot.batchNumber") is not null)
            .GroupBy(r => (Sheet: ImportChangeSet.LotGroupKey(r.Resolution, lookups),
                Batch: Key(r.Cell("lot.batchNumber"))))
            .Where(g => g.Key.Sheet is not null && g.Count() > 1))
            foreach (var row in group)
                row.Add("lot.batchNumber", "IMPORT_LOT_DUPLICATE",
                    new()
                    {
                        ["value"] = row.Cell("lot.batchNumber")!,
                        ["otherRow"] = group.First(o => o.Id != row.Id).SourceRow.ToString()
                    }, false);

        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var lot in lots)
        {
            var name = lot.Cell("lot.product") ?? string.Empty;
            var dish = ImportChangeSet.DishOf(lot.Resolution);
            var refs = dish is { } pinned ? new[] { pinned } : lotProducts.Identities(name, lookups).Refs;
            // claimed is reassigned per lot, so it holds only the current lot's identities.
            claimed = refs.Select(x => x.Key).ToHashSet();
            var claimedInventoryItems = refs.Select(x =>
                x.ExistingId is not { } productId ? null : lookups.Index.Product(productId)?.InventoryItemId).ToHashSet();
            foreach (var opening in changes.Openings)
            {
                var other = byId[opening.RowId];
                var itemCollides = opening.Item.ExistingId is { } itemId && claimedInventoryItems.Contains(itemId);
                var rowCollides = other.Sheet == "product" && claimed.Contains(ImportChangeSet.RefOf(other).Key);
                if (itemCollides || rowCollides)
                {
                    var costColumn = other.Sheet == "product" ? "product.openingQuantity" : "ingredient.openingQuantity";
                    var otherName = other.Cell(other.Sheet == "product" ? "product.nameAr" : "ingredient.nameAr")
                        ?? string.Empty;
                    var context = new Dictionary<string, string>
                    {
                        ["value"] = dish is null ? name : otherName,
                        ["otherRow"] = lot.SourceRow.ToString()
                    };
                    // Tells the opening row that the collision is through a lot whose product is
                    // still undecided.
                    if (dish is null) context["undecided"] = "true";
                    other.Add(costColumn, "IMPORT_OPENING_COLLISION", context);
                    lot.Add("lot.quantity", "IMPORT_OPENING_COLLISION",
                        new() { ["value"] = otherName, ["otherRow"] = other.SourceRow.ToString() });
                }
            }
            // A lot with no pinned product cannot be checked against recipes; it blocks the lots
            // of every group it might join.
            if (dish is null)
            {
                // An undecided lot holds back the other lots of the item groups
                // its name may mean.
                var groups = refs.Select(x => ImportChangeSet.LotGroupKey(x, lookups)).ToHashSet();
                foreach (var other in rows.Where(o => o.Sheet == "lot" && o.IsLive
                    && o.Id != lot.Id
                    && ImportChangeSet.LotGroupKey(o.Resolution, lookups) is { } key && groups.Contains(key)))
                    other.Add("lot.product", "IMPORT_LOT_WAITS_FOR_UNDECIDED",
                        new() { ["value"] = name, ["otherRow"] = lot.SourceRow.ToString() }, false);
                continue;
            }
            // A product that this draft gives a recipe cannot also take lots.
            if (changes.Recipes.Any(recipe => claimed.Contains(recipe.Dish.Key)))
                lot.Add("lot.product", "IMPORT_RECIPE_AND_DIRECT", With("value", name));
        }
    }

    /// <summary>
    /// The unit facts each live row's quantity is read in are stamped once; a later
    /// evaluation that reads different facts reports a changed target.
    /// </summary>
    static void StampUnits(List<ImportWorkRow> rows, ImportChangeSet changes, ImportLookups lookups,
        ImportEvaluationMode mode)
    {
        var lines = changes.Recipes.SelectMany(r => r.Lines).ToDictionary(l => l.RowId);
        var products = changes.Products.ToDictionary(p => p.RowId);
        foreach (var row in rows.Where(r => r.IsLive))
        {
            var (columnId, facts) = row.Sheet switch
            {
                "recipe" => ("recipe.unit", RecipeFacts(lines.GetValueOrDefault(row.Id), lookups)),
                "ingredient" => ("ingredient.unit", FactsOf(lookups.FindUnit(row.Cell("ingredient.unit")))),
                "lot" => ("lot.quantity", FactsOf(changes.LotOf(row.Id) is { } lot
                    ? lookups.UnitById(lot.Item1.BaseUnitId) : null)),
                _ => ("product.openingQuantity", FactsOf(products.GetValueOrDefault(row.Id)?.NewItemUnitId is { } unitId
                    ? lookups.UnitById(unitId) : null)),
            };
            if (facts is null) continue;
            if (row.Resolution.Units is { } stamped)
            {
                // Records compare by value, so any difference in unit id or factor counts as
                // drift.
                if (stamped != facts) row.Add(columnId, "IMPORT_TARGET_CHANGED");
            }
            else if (mode != ImportEvaluationMode.Persisting)
                row.Add(columnId, "IMPORT_TARGET_CHANGED");
            else
                row.Resolution = row.Resolution with { Units = facts };
        }
    }

    static ImportUnitFacts? FactsOf(LookupUnit? unit) =>
        unit is null ? null : new ImportUnitFacts(unit.Id, unit.Factor, null, null);

    static ImportUnitFacts? RecipeFacts(PlannedRecipeLine? line, ImportLookups lookups)
    {
        if (line is null || lookups.UnitById(line.UnitId) is not { } unit) return null;
        var baseUnit = line.BaseUnitId is { } baseUnitId ? lookups.UnitById(baseUnitId) : null;
        return new ImportUnitFacts(unit.Id, unit.Factor, baseUnit?.Id, baseUnit?.Factor);
    }

    /// <summary>
    /// A row's numbers are checked against the row, one at a time. Several rows
    /// reading one item — openings and lots on the same item, recipes naming the
    /// same ingredient twice, two rows claiming one barcode — are this call's
    /// question, with every row's answer already decided.
    /// </summary>
    static void CrossRowChecks(List<ImportWorkRow> rows, ImportChangeSet changes, ImportLookups lookups,
        LotProductRows lotProducts)
    {
        // ToDictionary throws on a repeated row id, so every live row must carry a distinct Id.
        var byId = rows.ToDictionary(r => r.Id);
        LotChecks(rows, changes, lookups, byId, lotProducts);

        // One item's stock may be opened once. Two rows of one workbook asking
        // for the same opening collide.
        foreach (var group in changes.Openings.Where(o => o.BaseQuantity > 0)
            .GroupBy(o => o.Item.Key).Where(g => g.Count() > 1))
            foreach (var plan in group)
            {
                var row = byId[plan.RowId];
                var other = byId[group.First(o => o.RowId != plan.RowId).RowId];
                var costColumn = row.Sheet == "product" ? "product.openingQuantity" : "ingredient.openingQuantity";
                var name = row.Cell(row.Sheet == "product" ? "product.nameAr" : "ingredient.nameAr") ?? string.Empty;
                row.Add(costColumn, "IMPORT_OPENING_COLLISION",
                    new() { ["value"] = name, ["otherRow"] = other.SourceRow.ToString() });
            }

        // A product that opens stock and is also the dish of a recipe in this
        // draft would both stock and consume.
        var dishRows = changes.Recipes.Select(r => r.Dish.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var plan in changes.Openings)
        {
            var row = byId[plan.RowId];
            if (row is { Sheet: "product" } && dishRows.Contains(ImportChangeSet.RefOf(row).Key))
                row.Add("product.openingQuantity", "IMPORT_RECIPE_AND_DIRECT");
        }

        // Lines of one recipe that name the same ingredient are all flagged.
        foreach (var row in changes.Recipes)
            foreach (var dish in row.Lines.GroupBy(l => l.Ingredient.Key).Where(g => g.Count() > 1))
                foreach (var line in dish)
                    byId[line.RowId].Add("recipe.ingredient", "IMPORT_RECIPE_DUPLICATE_INGREDIENT",
                        With("value", byId[line.RowId].Cell("recipe.ingredient") ?? string.Empty));

        // Barcodes the draft gives to new items must be unique within the file
        // and not already taken by an existing item.
        var barcodes = new List<(System.Collections.Generic.IReadOnlyList<ImportWorkRow> Rows, string Column,
            string Barcode, string Code)>();
        foreach (var row in changes.Products
            .Where(p => p.CreatesItem && p.ItemBarcode is not null))
        {
            var rowName = byId[row.RowId];
            if (lookups.Index.ItemsByBarcode(row.ItemBarcode!).Count > 0)
                rowName.Add("product.barcode", "IMPORT_BARCODE_TAKEN",
                    With("value", row.ItemBarcode!));
            // Every barcode enters the duplicate pool even when already taken, so a row can carry
            // both problems.
            barcodes.Add(([rowName], "product.barcode", row.ItemBarcode!, "IMPORT_DUPLICATE_IN_FILE"));
        }
        foreach (var item in changes.Items.Where(i => i.Barcode is not null))
            barcodes.Add(([byId[item.RowId]], "ingredient.barcode", item.Barcode!, "IMPORT_DUPLICATE_IN_FILE"));
        // The lots of one group share one created item, so they enter the check
        // once, as one row set.
        foreach (var lot in changes.LotGroups.Where(g => g.CreatesItem && g.ItemBarcode is not null))
            barcodes.Add((lot.Lots.Select(l => byId[l.RowId]).ToList(), "lot.product",
                lot.ItemBarcode!, "IMPORT_LOT_ITEM_BARCODE_REPEATED"));
        // Codes are compared through CodeKey, so formatting differences still count as the same
        // barcode.
        foreach (var group in barcodes
            .GroupBy(b => ImportMatcher.CodeKey(b.Barcode)).Where(g => g.Count() > 1))
            foreach (var (rowsInBarcode, column, barcode, code) in group)
                foreach (var row in rowsInBarcode)
                    row.Add(column, code, With("value", barcode));

        // A lot group that creates its item without a barcode, for an existing
        // product whose barcode an item already carries, is warned once per lot.
        foreach (var group in changes.LotGroups.Where(g => g.CreatesItem && g.ItemBarcode is null))
        {
            if (group.Product.ExistingId is not { } existingId) continue;
            // A lot group with no barcode of its own is warned only when the product's current
            // barcode already belongs to some item.
            var current = ImportMatcher.CanonicalCode(lookups.Index.Product(existingId)?.Barcode);
            if (current is null || lookups.Index.ItemsByBarcode(current).Count == 0) continue;
            foreach (var lot in group.Lots)
                byId[lot.RowId].Add("lot.product", "IMPORT_LOT_ITEM_NO_BARCODE",
                    With("value", current), true);
        }

        StockNumbers(changes, byId);

        var recipesByDish = changes.Recipes.GroupBy(r => r.Dish.Key)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        foreach (var product in changes.Products)
            SaleSafeguards(byId[product.RowId], product, recipesByDish, lookups);
    }

    /// <summary>
    /// Cost × quantity has to stay where the ledger can hold it. Every number
    /// is checked on its own first — a huge cost would otherwise be multiplied
    /// into a total that hides the price it is.
    /// </summary>
    static void StockNumbers(ImportChangeSet changes, Dictionary<Guid, ImportWorkRow> byId)
    {
        void Check(ImportWorkRow row, string quantityColumn, string costColumn,
            decimal baseQuantity, decimal baseCost)
        {
            // A quantity the stock ledger cannot hold is its own problem — the
            // cost column is never blamed for it.
            if (Math.Abs(baseQuantity) > 999_999_999_999)
                row.Add(quantityColumn, "IMPORT_NUMBER_TOO_LARGE",
                    new() { ["value"] = Text(baseQuantity), ["limit"] = ImportRowValidator.Limit(999_999_999_999) }, false);
            else if (!ImportRowValidator.FitsStock(baseQuantity))
                row.Add(quantityColumn, "IMPORT_QUANTITY_TOO_PRECISE",
                    With("value", Text(baseQuantity)), false);
            // The cost on its own, then the stock value against the same bound.
            var quantity = Math.Abs(baseQuantity);
            if (baseCost > 99_999_999_999_999m)
            {
                row.Add(costColumn, "IMPORT_NUMBER_TOO_LARGE",
                    new() { ["value"] = Text(baseCost), ["limit"] = ImportRowValidator.Limit(99_999_999_999_999m) }, false);
                // An oversized cost is reported once; the product check below would only restate
                // it.
                return;
            }
            // Division keeps the bound check from overflowing decimal: cost 1,000,000 with
            // quantity 200,000,000 exceeds 99,999,999,999,999 / 200,000,000 ≈ 499,999.99 and is
            // refused.
            if (quantity > 0
                && baseCost > 99_999_999_999_999m / quantity)
                row.Add(costColumn, "IMPORT_STOCK_VALUE_TOO_LARGE",
                    With("limit", ImportRowValidator.Limit(99_999_999_999_999m)), false);
        }

        // Invariant culture, without trailing zeros, so it reads as the number
        // the writer entered.
        static string Text(decimal v) => v.ToString("0.############################", CultureInfo.InvariantCulture);

        foreach (var plan in changes.Openings)
        {
            var row = byId[plan.RowId];
            var product = row.Sheet == "product";
            Check(row, product ? "product.openingQuantity" : "ingredient.openingQuantity",
                product ? "product.unitCost" : "ingredient.unitCost",
                plan.BaseQuantity, plan.BaseCost);
        }
        foreach (var lot in changes.LotGroups.SelectMany(g => g.Lots))
            Check(byId[lot.RowId], "lot.quantity", "lot.unitCost",
                lot.BaseQuantity, lot.BaseCost);
    }

    /// <summary>
    /// The product's sale settings as they will be saved: the decimals its sale
    /// unit allows, what a timed product may not be, and the serial and daily
    /// availability rules of the sale settings.
    /// </summary>
    static void SaleSafeguards(ImportWorkRow row, PlannedProduct planned,
        Dictionary<string, PlannedRecipe> recipesByDish, ImportLookups lookups)
    {
        var target = planned.ExistingId is { } id ? lookups.Index.Product(id) : null;
        var (sale, unitName, decimals) = ImportChangeSet.EffectiveSale(row, target);
        // Unit sales allow exactly 0 decimals; other sales allow 1 up to the sale unit's maximum.
        var minimum = sale == ProductSoldBy.Unit ? 0 : 1;
        var maximum = sale == ProductSoldBy.Unit ? 0 : SaleUnits.MaxDecimalsOf(unitName);
        // Decimals are checked only when written; an empty cell lets the effective value stand.
        if (row.Cell("product.decimals") is not null
            && (decimals < minimum || decimals > maximum))
            row.Add("product.decimals", "IMPORT_QUANTITY_DECIMALS_INVALID",
                new() { ["min"] = minimum.ToString(), ["max"] = maximum.ToString() }, false);

        // The timed, serial and daily rules read stored facts, so a new product is not checked
        // against them.
        if (target is null) return;
        // A timed product sells by unit, has no scale code and needs a price.
        if (target.IsTimed && sale != ProductSoldBy.Unit)
            row.Add("product.soldBy", "IMPORT_TIMED_INVALID");
        if (target.IsTimed && row.Cell("product.scaleCode") is not null)
            row.Add("product.scaleCode", "IMPORT_TIMED_INVALID");
        if (target.IsTimed && planned.Price is 0)
            row.Add("product.price", "IMPORT_TIMED_INVALID");

        string? itemTrackingMode = target.InventoryItemId is { } itemId
            ? lookups.Index.Item(itemId)?.TrackingMode : null;
        var productFacts = lookups.SaleFacts;
        // The recipe this draft gives the product replaces the saved one.
        var thisRecipe = recipesByDish.GetValueOrDefault(ImportRef.To(target.Id).Key);
        var itemIds = thisRecipe is not null
            ? thisRecipe.Lines.Select(l => l.Ingredient.ExistingId).Where(i => i is not null).Select(i => i!.Value)
            : productFacts.RecipeItemsByProduct.GetValueOrDefault(target.Id, []);
        var recipeModes = itemIds.Select(i => lookups.Index.Item(i)?.TrackingMode).Where(t => t is not null).Cast<string>().ToList();
        var serialRefusal = ProductSaleSettings.SerialRefusal(sale, target.UnitFactor,
                itemTrackingMode, recipeModes);
        if (serialRefusal is not null)
            row.Add("product.soldBy", serialRefusal);
        // Daily availability follows the same shared item as current stock.
        if (productFacts.DailyBranchesByProduct.GetValueOrDefault(target.Id) is { Count: > 0 } branches)
        {
            // The first argument is true whenever the effective sale unit differs from the stored
            // unit code.
            var reason = ProductSaleSettings.DailyRefusalReason(unitName != target.UnitCode, target.IsTimed,
                itemTrackingMode);
            if (reason is not null)
                row.Add("product.soldBy", "DAILY_AVAILABILITY_ACTIVE", With("reason", reason));
            else if (target.InventoryItemId is { } sharedItemId
                && lookups.Products.Any(p => p.Id != target.Id && p.InventoryItemId == sharedItemId
                    && productFacts.DailyBranchesByProduct.GetValueOrDefault(p.Id) is { } shared
                    && shared.Intersect(branches).Any()))
                row.Add("product.soldBy", "DAILY_AVAILABILITY_ITEM_SHARED");
        }
    }
}
