using System.Globalization;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Inventory.Enums;

namespace Alnerio.Application.Import;

/// <summary>
/// The import's plan: one record per new row, in file order, each carrying what the
/// commit needs to apply it. Apply is a recomposition; nothing here reaches the database.
/// </summary>
public sealed record ImportChangeSet(
    IReadOnlyList<string> NewCategories,
    IReadOnlyList<PlannedItem> Items,
    IReadOnlyList<PlannedProduct> Products,
    IReadOnlyList<PlannedRecipe> Recipes,
    IReadOnlyList<OpeningPlan> Openings)
{
    private const int CostDecimals = 4;

    public PlannedRecipeLine? LineOf(Guid rowId) =>
        Recipes.SelectMany(r => r.Lines).FirstOrDefault(l => l.RowId == rowId);

    /// <summary>
    /// Defaults to empty so LotOf returns null for every row when no lot groups are assigned.
    /// </summary>
    private readonly IReadOnlyList<PlannedLotGroup> lotGroups = [];
    private readonly Dictionary<Guid, (PlannedLotGroup Group, PlannedLot Lot)> lotsByRow = new();

    /// <summary>Lot rows for products that have none to replace: the dishes the commit
    /// creates, and a linked product's dish when that dish has no lot of its own.</summary>
    public IReadOnlyList<PlannedLotGroup> LotGroups
    {
        get => lotGroups;
        init
        {
            lotGroups = value;
            // ToDictionary throws on a duplicate row id, so each lot row may appear in only one
            // group; the lookup is rebuilt whenever LotGroups is set.
            lotsByRow = value.SelectMany(g => g.Lots.Select(l => (Group: g, Lot: l)))
                             .ToDictionary(x => x.Lot.RowId, x => (x.Group, x.Lot));
        }
    }

    public (PlannedLotGroup Group, PlannedLot Lot)? LotOf(Guid rowId) =>
        lotsByRow.TryGetValue(rowId, out var hit) ? hit : null;

    /// <summary>
    /// The group a product's fresh supply lands in. A reference with no findable product
    /// (a fabricated one) takes its own group rather than folding into a neighbour's; a
    /// product whose lot is written under a different reference shares its item's group.
    /// </summary>
    public static string LotGroupKey(ImportRef product, ImportLookups lookups)
    {
        // Only a linked product with a findable inventory item groups under "item:"; anything else
        // groups under its own reference key, so two fabricated references never share a group.
        Guid? item = product.ExistingId is { } id ? lookups.Index.Product(id)?.InventoryItemId : null;
        return item is { } itemId
            ? $"item:{itemId:N}"
            : $"new:{product.Key}";
    }

    /// <summary>An edited lot row's group. A lot whose dish is neither referenced nor
    /// created stocks nothing, so it is none of the import's: it is left in place.</summary>
    public static string? LotGroupKey(ImportRowResolution r, ImportLookups lookups) =>
        DishOf(r) is { } product ? LotGroupKey(product, lookups) : null;

    /// <summary>
    /// The products whose supply the sheet describes all over again: each lot sheet row's
    /// product, exactly.
    /// </summary>
    public static HashSet<string> LotProductKeys(IEnumerable<ImportWorkRow> live) =>
        live.Where(r => r.Sheet == "lot")
            .Select(r => DishOf(r.Resolution)?.Key)
            .OfType<string>()
            .ToHashSet();

    /// <summary>
    /// The groups the lot sheet describes, one per product: the dishes it creates and the
    /// linked products whose dish it claims.
    /// </summary>
    private static List<PlannedLotGroup> LotGroupsOf(List<ImportWorkRow> live, ImportLookups lookups)
    {
        var products = live.Where(r => r.Sheet == "product").ToList();
        var grouped = new Dictionary<string, (ImportRef Product, List<PlannedLot> Lots)>();

        foreach (ImportWorkRow row in live.Where(r => r.Sheet == "lot"))
        {
            ImportDate expiry = ImportCells.ReadDate(row.Cell("lot.expiryDate"));
            // A lot row missing any required piece is skipped, never planned: it needs a dish, a
            // group key, a batch number, a real (not held) expiry date, and a quantity above zero
            // up to 999,999,999,999. A cost is optional, but one beyond 99,999,999,999,999 either
            // way drops the row.
            if (DishOf(row.Resolution) is not { } product
                || LotGroupKey(row.Resolution, lookups) is not { } key
                || row.Cell("lot.batchNumber") is not { } batch || expiry.Kind != ImportDateKind.Date ||
                    row.DateHeld("lot.expiryDate")
                || ImportRowValidator.Number(row.Cells, "lot.quantity") is not { } Quantity
                    || Quantity <= 0 || Quantity > 999_999_999_999m
                || ImportRowValidator.Number(row.Cells, "lot.unitCost") is { } cost &&
                    !InRange(cost, 99_999_999_999_999m))
            {
                continue;
            }

            // The stock unit the cost is captured in: converted back out at apply, the way
            // an opening line's is.
            decimal factor = (product.ExistingId is { } pid ? lookups.Index.Product(pid) : null) is { } linked
                             && linked.UnitFactor > 0
                ? linked.UnitFactor
                : 1m;
            // The cost is re-read here because the pattern variable above is only assigned when
            // the cell holds a number; a blank cost plans at zero.
            decimal unitCost = ImportRowValidator.Number(row.Cells, "lot.unitCost") ?? 0;

            // A lot the file already holds is born expired: counted, and unsellable - the
            // same lever a manually received expired lot is put on.
            bool expired = lookups.Today is { } today
                           && BusinessCalendar.IsExpired(expiry.Stored, today);

            // Lots for the same group accumulate under the product of the first row seen; later
            // rows add lots but never replace that product.
            if (!grouped.TryGetValue(key, out var group))
                grouped[key] = group = (product, []);

            // Quantity is stored both as written and in stock units, and cost per stock unit: with
            // factor 12, quantity 5 and cost 30, the lot holds 60 units at 2.5000 each.
            group.Lots.Add(new PlannedLot(row.Id, batch, expiry.Stored,
                Quantity, Quantity * factor, Math.Round(unitCost / factor, CostDecimals, MidpointRounding.AwayFromZero),
                factor, expired));
        }

        var result = new List<PlannedLotGroup>();
        foreach ((string key, (ImportRef product, List<PlannedLot> lots)) in grouped)
        {
            // The owning product row is matched by reference key, so an update row matches by
            // target id and a new row by its own row id.
            ImportWorkRow? owner = products.FirstOrDefault(p => RefOf(p).Key == product.Key);
            LookupProduct? linked = product.ExistingId is { } id ? lookups.Index.Product(id) : null;

            // A product's supply lands in its item, never beside it: a linked dish keeps one
            // stock line across both sheets and across imports.
            Guid item = linked?.InventoryItemId is { } itemId && lookups.Index.Item(itemId) is { } li
                ? li.BaseUomId
                : lookups.FindUnit(ImportRules.BaseUnitNameFor(owner is not null
                      ? EffectiveSale(owner, linked).SoldBy
                      : linked?.SoldBy ?? ProductSoldBy.Unit))?.Id
                  ?? Guid.Empty;

            // A group is new only when it has neither a linked inventory item nor a product row of
            // its own to create one.
            bool isNew = linked?.InventoryItemId is null && owner is null;

            result.Add(new PlannedLotGroup(
                key, product,
                owner?.Id,
                linked?.InventoryItemId,
                CreatesItem: isNew,
                BaseUnitId: item,
                // A dish created from a scale label stocks under that label's code, so a
                // label arriving later finds the stock it weighs - one product, one code.
                ItemBarcode: isNew
                              && ImportMatcher.CanonicalCode(linked?.Barcode) is { } scaled
                              && lookups.Index.ItemsByBarcode(scaled).Count == 0 ? scaled : null,
                Lots: lots));
        }

        return result;
    }

    /// <summary>
    /// The plan of the given rows: the live ones (open, not skipped), in file order. Rows whose
    /// cells do not make a write (no name, no readable quantity, no unit) plan nothing; the
    /// evaluator reports them on their own.
    /// </summary>
    public static ImportChangeSet Build(IEnumerable<ImportWorkRow> rows, ImportLookups lookups)
    {
        var live = rows.Where(r => r.IsLive).ToList();
        var recipes = RecipesOf(live, lookups);
        var dishes = recipes.Select(r => r.Dish.Key).ToHashSet(StringComparer.Ordinal);
        var lotProducts = LotProductKeys(live);

        var products = live.Where(r => r.Sheet == "product")
            .Select(r => ProductOf(r, lookups, dishes, lotProducts))
            .ToList();

        return new ImportChangeSet(
            NewCategoriesOf(products, lookups),
            live.Where(r => r.Sheet == "ingredient").Select(r => ItemOf(r, lookups)).ToList(),
            products,
            recipes,
            live.Select(r => OpeningOf(r, lookups)).OfType<OpeningPlan>().ToList())
        {
            LotGroups = LotGroupsOf(live, lookups),
        };
    }

    /// <summary>The categories product rows name that neither a stamped pick nor a live category
    /// answers, each once by its matching key, spelled as first written.</summary>
    private static List<string> NewCategoriesOf(List<PlannedProduct> products, ImportLookups lookups)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var product in products)
        {
            if (product.CategoryId is not null || string.IsNullOrEmpty(product.CategoryName)
                || lookups.Index.CategoriesNamed(product.CategoryName).Count > 0)
                continue;
            if (seen.Add(ImportMatcher.Key(product.CategoryName)))
                result.Add(product.CategoryName);
        }
        return result;
    }

    /// <summary>A product row's write. An update leaves a blank cell's field as stored; a product
    /// with no item of its own gets one, unless it is a recipe's dish (it draws through the
    /// recipe) or timed; a product the lot sheet stocks gets a batch-tracked one.</summary>
    private static PlannedProduct ProductOf(ImportWorkRow row, ImportLookups lookups,
        HashSet<string> dishes, HashSet<string> lotProducts)
    {
        var target = row.Action == "update" && row.Resolution.TargetId is { } id
            ? lookups.Index.Product(id)
            : null;
        var reference = RefOf(row);
        var (soldBy, _, _) = EffectiveSale(row, target);
        var category = row.Cell("product.category");
        Guid? categoryId = row.Resolution.CategoryId
                           ?? (category is not null && lookups.Index.CategoriesNamed(category) is [{ } only] ? only.Id : null);

        // The item is made in the base unit the sale way names; without that unit there is
        // nothing to make it in (an opening then reports the missing unit).
        Guid? itemUnit = lookups.FindUnit(ImportRules.BaseUnitNameFor(soldBy))?.Id;
        bool createsItem = (target is null || target is { InventoryItemId: null, HasRecipe: false, IsTimed: false })
                           && !dishes.Contains(reference.Key)
                           && itemUnit is not null;
        bool lots = lotProducts.Contains(reference.Key);
        string? barcode = ImportMatcher.CanonicalCode(row.Cell("product.barcode"));

        return new PlannedProduct(
            row.Id,
            target?.Id,
            row.Cell("product.nameAr") ?? target?.NameAr ?? string.Empty,
            row.Cell("product.nameEn") ?? target?.NameEn ?? string.Empty,
            category ?? string.Empty,
            categoryId,
            ImportRowValidator.Number(row.Cells, "product.price"),
            barcode,
            ScaleBarcode.NormalizeCode(row.Cell("product.scaleCode")),
            row.Cell("product.soldBy") is not null ? soldBy : null,
            DecimalsCell(row),
            soldBy,
            createsItem,
            createsItem ? itemUnit : null,
            ItemBarcode: createsItem ? barcode ?? ImportMatcher.CanonicalCode(target?.Barcode) : null,
            ChangesFields: !row.Resolution.ProductReference,
            ItemTracking: lots ? "Batch" : "Basic",
            ItemCosting: lots ? "FEFO" : "WeightedAverage");
    }

    /// <summary>An ingredient row's write: an update leaves blank cells as stored; a new item takes
    /// the sheet's defaults (stocked, basic tracking, weighted average).</summary>
    private static PlannedItem ItemOf(ImportWorkRow row, ImportLookups lookups)
    {
        Guid? existing = row.Action == "update" ? row.Resolution.TargetId : null;
        var columns = ImportColumns.Ingredients;
        return new PlannedItem(
            row.Id,
            existing,
            row.Cell("ingredient.nameAr"),
            row.Cell("ingredient.nameEn"),
            row.Cell("ingredient.sku"),
            ImportMatcher.CanonicalCode(row.Cell("ingredient.barcode")),
            Canonical(columns.Column("ingredient.itemType"), ImportRules.ItemTypes, row.Cell("ingredient.itemType"), "Stocked")!,
            Canonical(columns.Column("ingredient.tracking"), ImportRules.TrackingModes, row.Cell("ingredient.tracking"), "Basic")!,
            Canonical(columns.Column("ingredient.costing"), ImportRules.CostingMethods, row.Cell("ingredient.costing"), "WeightedAverage"),
            existing is null ? lookups.FindUnit(row.Cell("ingredient.unit"))?.Id : null);
    }

    /// <summary>The recipes the recipe rows describe, one per dish in the order its first line
    /// appears. Each line's quantity is also carried in its ingredient's base unit when the two
    /// units share a group.</summary>
    private static List<PlannedRecipe> RecipesOf(List<ImportWorkRow> live, ImportLookups lookups)
    {
        var ingredientRows = live.Where(r => r.Sheet == "ingredient").ToDictionary(r => r.Id);
        var byDish = new Dictionary<string, (ImportRef Dish, List<PlannedRecipeLine> Lines)>(StringComparer.Ordinal);
        var order = new List<string>();

        foreach (var row in live.Where(r => r.Sheet == "recipe"))
        {
            if (DishOf(row.Resolution) is not { } dish
                || IngredientOf(row.Resolution) is not { } ingredient
                || ImportRowValidator.Number(row.Cells, "recipe.quantity") is not { } quantity
                || lookups.FindUnit(row.Cell("recipe.unit")) is not { } unit)
            {
                continue;
            }

            LookupUnit? baseUnit = ingredient.ExistingId is { } itemId
                ? lookups.Index.Item(itemId) is { } item ? lookups.UnitById(item.BaseUomId) : null
                : ingredient.RowId is { } rowId && ingredientRows.TryGetValue(rowId, out var itemRow)
                    ? lookups.FindUnit(itemRow.Cell("ingredient.unit"))
                    : null;
            decimal? baseQuantity = baseUnit is { Factor: > 0 } && UnitGroups.Same(unit.Group, baseUnit.Group)
                ? Math.Round(quantity * unit.Factor / baseUnit.Factor, ImportRowValidator.StockDecimals, MidpointRounding.AwayFromZero)
                : null;

            if (!byDish.TryGetValue(dish.Key, out var recipe))
            {
                byDish[dish.Key] = recipe = (dish, []);
                order.Add(dish.Key);
            }
            recipe.Lines.Add(new PlannedRecipeLine(row.Id, ingredient, quantity, unit.Id,
                baseQuantity, baseQuantity is null ? null : baseUnit!.Id));
        }

        return order.Select(k => new PlannedRecipe(byDish[k].Dish, byDish[k].Lines)).ToList();
    }

    /// <summary>
    /// The product a recipe or lot row's dish column names: the product the row edits, or
    /// the one its own product sheet row creates.
    /// </summary>
    public static ImportRef RefOf(ImportWorkRow row) =>
        row.Action == "update" && row.Resolution.TargetId is { } id
            ? ImportRef.To(id)
            : ImportRef.NewFrom(row.Id);

    /// <summary>
    /// An existing target wins over a dish row in the same file; null means the row names no dish
    /// at all.
    /// </summary>
    public static ImportRef? DishOf(ImportRowResolution r) =>
        r.TargetId is { } id ? ImportRef.To(id)
        : r.DishRowId is { } row ? ImportRef.NewFrom(row)
        : null;

    public static ImportRef? IngredientOf(ImportRowResolution r) =>
        r.IngredientId is { } id ? ImportRef.To(id)
        : r.IngredientRowId is { } row ? ImportRef.NewFrom(row)
        : null;

    // A choice cell that matches nothing in the snapshot creates a category, with that
    // spelling as its English name: the reader's definition of the category stands.
    private static string? Canonical(ImportColumn column, HashSet<string> set, string? cell, string fallback) =>
        cell is null ? fallback : ImportRules.Canonical(set, ImportRowValidator.Choice(column, cell) ?? cell);

    // The product sheet's decimals column, truncated and clamped to the entry's own bounds.
    private static int? DecimalsCell(ImportWorkRow row) =>
        ImportRowValidator.Number(row.Cells, "product.decimals") is { } d
            ? (int)Math.Clamp(decimal.Truncate(d), -1, 99) : null;

    /// <summary>A product row's effective selling unit: its own column, its held unit's if that
    /// held, the unit's default otherwise.</summary>
    public static (ProductSoldBy SoldBy, string UnitCode, int Decimals) EffectiveSale(
        ImportWorkRow row, LookupProduct? target)
    {
        ProductSoldBy soldBy = target?.SoldBy ?? ProductSoldBy.Unit;
        ProductSoldBy chosen = row.Cell("product.soldBy") is not null ? ImportRowValidator.SoldBy(row.Cells) : soldBy;
        // The target's unit and decimals are kept only when the chosen selling mode matches the
        // target's; switching modes, or a new product, falls back to the mode's defaults.
        bool held = chosen == soldBy && target is not null;
        string unitCode = held ? target!.UnitCode : SaleUnits.DefaultFor(chosen);

        // The authored decimals when the cell holds a number; otherwise the held unit's, or
        // the unit's default.
        return (chosen, unitCode, DecimalsCell(row)
            ?? (held && chosen != ProductSoldBy.Unit ? target!.QuantityDecimals : SaleUnits.DefaultDecimalsFor(chosen)));
    }

    private static bool InRange(decimal value, decimal max) => Math.Abs(value) <= max;

    /// <summary>The opening-balance line a stock row asks for, or null: the quantity column
    /// makes the line, a missing cost opens at zero, and an item stocked already is flagged
    /// as such.</summary>
    public static OpeningPlan? OpeningOf(ImportWorkRow row, ImportLookups lookups)
    {
        // Recipe and lot rows never open stock: lots carry their own quantities through LotGroups.
        if (row.Sheet is "recipe" or "lot")
            return null;

        if (row.Sheet == "ingredient")
        {
            // A blank opening quantity means no opening line at all, while a blank cost still
            // opens at zero.
            if (ImportRowValidator.Number(row.Cells, "ingredient.openingQuantity") is not { } bareQuantity
                || !InRange(bareQuantity, 999_999_999_999m))
            {
                return null;
            }

            decimal bareCost = ImportRowValidator.Number(row.Cells, "ingredient.unitCost") ?? 0;
            if (!InRange(bareCost, 99_999_999_999_999m))
            {
                return null;
            }

            var bareTarget = row.Resolution.TargetId is { } bareId && row.Action == "update"
                ? lookups.Index.Item(bareId) : null;
            Guid unitId = bareTarget?.BaseUomId
                          ?? lookups.FindUnit(row.Cell("ingredient.unit"))?.Id
                          ?? Guid.Empty;
            // The opening is flagged as a first stock only when no existing item is targeted or
            // the store holds none of it yet.
            bool noStockHere = bareTarget is null || !lookups.StockInStore.ContainsKey(bareTarget.Id);
            // No product unit behind it: a purchased item is 1:1 with its unit - one EACH,
            // bought and received in whole units.
            return new OpeningPlan(row.Id, RefOf(row), bareQuantity, bareQuantity, bareCost,
                unitId, noStockHere, Factor: 1);
        }

        if (ImportRowValidator.Number(row.Cells, "product.openingQuantity") is not { } quantity
            || !InRange(quantity, 999_999_999_999m))
        {
            return null;
        }

        // Stock and cost are distinct columns, as on an ingredient row: a missing cost opens
        // at zero.
        decimal cost = ImportRowValidator.Number(row.Cells, "product.unitCost") ?? 0;
        if (!InRange(cost, 99_999_999_999_999m))
        {
            return null;
        }

        var target = row.Resolution.TargetId is { } id && row.Action == "update"
            ? lookups.Index.Product(id)
            : null;
        // One stock unit worth of the product: stock is held in it, the cost per packing.
        decimal stockFactor = target is { UnitFactor: > 0 } ? target.UnitFactor : 1m;
        // Cost is rounded per stock unit to four places, midpoint away from zero: 10 over a factor
        // of 3 gives 3.3333.
        decimal perUnit = Math.Round(cost / stockFactor, CostDecimals, MidpointRounding.AwayFromZero);

        // A linked product receives into its own inventory item; an unlinked one creates a
        // reserved one its own shelf line draws from.
        if (target?.InventoryItemId is { } itemId && lookups.Index.Item(itemId) is { } item)
            return new OpeningPlan(row.Id, ImportRef.To(item.Id), quantity, quantity * stockFactor, perUnit,
                item.BaseUomId, !lookups.StockInStore.ContainsKey(item.Id),
                Factor: stockFactor);

        // A product's physical unit: held when the selling unit is, the unit's default for
        // its ability otherwise.
        var unit = EffectiveSale(row, target).SoldBy;
        var expected = lookups.FindUnit(ImportRules.BaseUnitNameFor(unit));
        // An unlinked or new product always opens as first stock in the item its own row creates.
        return new OpeningPlan(row.Id, ImportRef.NewFrom(row.Id), quantity, quantity * stockFactor, perUnit,
            expected?.Id ?? Guid.Empty, true, Factor: stockFactor);
    }

    /// <summary>One row's itemized update: the live fields that differ from how the file
    /// states them, each with its current value, each pointing at the cell that reverts it.
    /// Cost and stock fields are not among these - they re-derive at apply, not on alert.</summary>
    public static IReadOnlyList<ImportCellChangeDto> ChangesOf(ImportWorkRow r, ImportLookups lookups)
    {
        // Only updates with a resolved target are compared; creates and unresolved rows report no
        // changes.
        if (r.Action != "update"
            || r.Resolution.TargetId is not { } targetId)
        {
            return [];
        }

        var changes = new List<ImportCellChangeDto>();

        void Text(string id, string current)
        {
            string? v = r.Cell(id);
            // A blank cell leaves the live value as is, so only cells that hold text and differ by
            // ordinal comparison count as changes.
            if (v is not null && !string.Equals(v, current, StringComparison.Ordinal))
                changes.Add(new ImportCellChangeDto(id, current, v));
        }

        void Barcode(string id, string current)
        {
            string? v = ImportMatcher.CanonicalCode(r.Cell(id));
            // Codes compare in canonical form, so spellings the matcher treats as one code raise
            // no change.
            if (v is not null && !ImportMatcher.SameCode(v, current))
                changes.Add(new ImportCellChangeDto(id, current, v));
        }

        if (r.Sheet == "product" && lookups.Index.Product(targetId) is { } product)
        {
            // A reference edit changes only the supply columns; the name columns are absent.
            if (!r.Resolution.ProductReference)
                Text("product.nameAr", product.NameAr);
            Text("product.nameEn", product.NameEn);
            Barcode("product.barcode", product.Barcode);

            // The label code - the catalog's own canonical form, so the alert reads the way
            // the catalog keeps it - reverts the label's binding.
            string? scale = ScaleBarcode.NormalizeCode(r.Cell("product.scaleCode"));
            if (scale is not null && scale != product.ScaleCode)
                changes.Add(new ImportCellChangeDto("product.scaleCode", product.ScaleCode, scale));

            string? category = r.Cell("product.category");
            if (category is not null)
            {
                Guid resolved = r.Resolution.CategoryId
                                ?? (lookups.Index.CategoriesNamed(category) is [{ } onlyCategory] ? onlyCategory.Id : Guid.Empty);
                if (resolved == Guid.Empty || resolved != product.CategoryId)
                    changes.Add(new ImportCellChangeDto("product.category",
                        lookups.CategoryName(product.CategoryId), category,
                        lookups.CategoryNameEn(product.CategoryId)));
            }

            // A product's price and selling unit: the two columns every row authors, so a
            // change to either is a reader's edit and the alert names the prior.
            if (ImportRowValidator.Number(r.Cells, "product.price") is { } price && price != product.Price)
                changes.Add(new ImportCellChangeDto("product.price",
                    product.Price.ToString("0.####", CultureInfo.InvariantCulture),
                    price.ToString("0.####", CultureInfo.InvariantCulture)));

            (ProductSoldBy soldBy, _, int decimals) = EffectiveSale(r, product);
            if (soldBy != product.SoldBy)
                changes.Add(new ImportCellChangeDto("product.soldBy",
                    product.SoldBy.ToString().ToLowerInvariant(), soldBy.ToString().ToLowerInvariant()));
            // Reported even when only the default changed with the selling unit, because the
            // effective decimals follow the mode.
            if (decimals != product.QuantityDecimals)
                changes.Add(new ImportCellChangeDto("product.decimals",
                    product.QuantityDecimals.ToString(CultureInfo.InvariantCulture),
                    decimals.ToString(CultureInfo.InvariantCulture)));
        }

        if (r.Sheet == "ingredient" && lookups.Index.Item(targetId) is { } ingredient)
        {
            Text("ingredient.nameAr", ingredient.NameAr);
            Text("ingredient.nameEn", ingredient.NameEn);
            Barcode("ingredient.sku", ingredient.Sku);
            Barcode("ingredient.barcode", ingredient.Barcode);
        }

        return changes;
    }
}
