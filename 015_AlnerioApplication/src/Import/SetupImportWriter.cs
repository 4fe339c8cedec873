/*
 * Writes an import change set into the tenant's database in a fixed order: categories, inventory
 * items, products, recipes, opening stock, then batch lots. The steps pass data forward through an
 * outcomes dictionary keyed by import row id, which holds each row's result ("created" or
 * "updated"), its record id and its linked inventory item id. Later steps use it to resolve
 * references to rows that earlier steps created. The category step also returns a name-key-to-id
 * map that the product step reads. Every step except recipes ends with its own SaveChangesAsync,
 * and a test hook runs after each step.
 */
using Alnerio.Application.Catalog;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Import;

public sealed class SetupImportWriter(ITenantDbContext db, ICurrentTenantService tenant, TimeProvider clock)
{
    private readonly ITenantDbContext db = db;

    private readonly ICurrentTenantService tenant = tenant;

    private readonly TimeProvider clock = clock;

    /// <summary>
    /// The call order is required: products look up category keys, recipes resolve dish and
    /// ingredient rows from outcomes filled by the item and product steps, and lots read the
    /// product rows' item ids. If any step throws, the later steps do not run and no outcomes are
    /// returned.
    /// </summary>
    public async Task<Dictionary<Guid, ImportRowOutcome>> WriteAsync(
        ImportChangeSet changes, ImportLookups lookups, StoreRef store, CancellationToken ct)
    {
        var outcomes = new Dictionary<Guid, ImportRowOutcome>();

        var categories = await this.CategoriesAsync(changes, lookups, ct);
        await this.StepDoneAsync("categories", ct);

        await this.IngredientsAsync(changes, outcomes, ct);
        await this.StepDoneAsync("ingredients", ct);

        await this.ProductsAsync(changes, categories, outcomes, ct);
        await this.StepDoneAsync("products", ct);

        await this.RecipesAsync(changes, outcomes, ct);
        await this.StepDoneAsync("recipes", ct);

        await this.OpeningStockAsync(changes, store, outcomes, ct);
        await this.StepDoneAsync("stock", ct);

        await this.LotsAsync(changes, store, outcomes, ct);
        await this.StepDoneAsync("lots", ct);

        return outcomes;
    }

    /// Test-only seam: after a step's rows are saved, give tests a chance to add
    /// rows in the same transaction and to fail on request.
    private async Task StepDoneAsync(string step, CancellationToken ct)
    {
        // With no hook set, nothing runs here.
        var hook = ImportCommitTestHook.AfterStep.Value;
        if (hook is not null)
        {
            await hook(step, this.db, ct);
        }

        // This check runs after the hook, so anything the hook added is already in place when the
        // requested failure is thrown.
        if (ImportCommitTestHook.FailAfterStep.Value == step)
        {
            throw new InvalidOperationException($"Test failure after {step}.");
        }
    }

    /// New categories land first so products can point at them.
    private async Task<Dictionary<string, Guid>> CategoriesAsync(
        ImportChangeSet changes, ImportLookups lookups, CancellationToken ct)
    {
        // Each existing category is reachable by the key of its English name and by the key of its
        // Arabic name. Keys that are null or empty are skipped. When two categories share a key,
        // the one visited later wins.
        var byKey = new Dictionary<string, Guid>();

        foreach (var category in lookups.Categories)
        {
            foreach (var name in new[] { category.NameEn, category.NameAr })
            {
                var key = ImportMatcher.Key(name);
                if (key is { Length: > 0 })
                {
                    byKey[key] = category.Id;
                }
            }
        }

        foreach (var name in changes.NewCategories)
        {
            // A new category gets the same text as both its Arabic and its English name.
            var category = Category.Create(this.tenant.TenantId, name, name);
            this.db.Categories.Add(category);
            // A new category's key overwrites any existing category with the same key, so products
            // naming it point at the new one.
            byKey[ImportMatcher.Key(name)] = category.Id;
        }

        await this.db.SaveChangesAsync(ct);
        return byKey;
    }

    // ---- items ----

    private async Task IngredientsAsync(
        ImportChangeSet changes, Dictionary<Guid, ImportRowOutcome> outcomes, CancellationToken ct)
    {
        // Ids of items created here; each gets a zero stock row in every selling store before the
        // save.
        var newIds = new List<Guid>();

        foreach (var row in changes.Items)
        {
            // The barcode is canonicalized once and used by both the update path and the create
            // path.
            var barcode = ImportMatcher.CanonicalCode(row.Barcode);

            if (row.ExistingId is { } existingId)
            {
                // FirstAsync throws when the item is missing or belongs to another tenant, which
                // stops the whole write.
                var item = await this.db.InventoryItems
                    .FirstAsync(x => x.Id == existingId && x.TenantId == this.tenant.TenantId, ct);

                // Null import fields keep the stored value; only non-null values overwrite. For
                // the SKU, the canonicalized code is tested, so a code that canonicalizes to null
                // also keeps the old SKU.
                item.NameAr = row.NameAr ?? item.NameAr;
                item.NameEn = row.NameEn ?? item.NameEn;
                item.SKU = ImportMatcher.CanonicalCode(row.Sku) ?? item.SKU;
                item.Barcode = barcode ?? item.Barcode;
                item.MarkModified();

                // For an item row, the record id and the item id are the same id.
                outcomes[row.RowId] = new ImportRowOutcome("updated", item.Id, item.Id);
                continue;
            }

            // BaseUnitId must be set on a new item row; `.Value` throws otherwise. A missing
            // English name becomes an empty string.
            var created = InventoryItem.Create(
                this.tenant.TenantId,
                ImportMatcher.CanonicalCode(row.Sku),
                row.NameAr,
                row.NameEn ?? string.Empty,
                row.ItemType,
                row.Tracking,
                row.BaseUnitId!.Value,
                row.Costing);

            // If no SKU came in, one is built from the first 8 hex digits of the id. Example: an
            // id starting with 3f2a9c1b gives "INV-3F2A9C1B".
            created.SKU ??= $"INV-{created.Id.ToString("N").Substring(0, 8).ToUpperInvariant()}";
            created.Barcode = barcode;
            this.db.InventoryItems.Add(created);

            newIds.Add(created.Id);
            outcomes[row.RowId] = new ImportRowOutcome("created", created.Id, created.Id);
        }

        // The zero stock rows are added before the save, so the items and their stock rows are
        // saved together.
        await this.ZeroRowsAsync(newIds, ct);
        await this.db.SaveChangesAsync(ct);
    }

    // ---- products ----

    private static Guid ItemIdOf(ImportRef reference, Dictionary<Guid, ImportRowOutcome> outcomes)
        => reference.ExistingId ?? outcomes[reference.RowId!.Value].ItemId!.Value;

    /// <summary>
    /// A new product that is a recipe's dish gets no item. For such a row, the outcome's ItemId
    /// stays null.
    /// </summary>
    private async Task ProductsAsync(
        ImportChangeSet changes,
        Dictionary<string, Guid> categories,
        Dictionary<Guid, ImportRowOutcome> outcomes,
        CancellationToken ct)
    {
        var newIds = new List<Guid>();

        foreach (var row in changes.Products)
        {
            // The scale code was normalized by the plan; the product's own setter validates it,
            // so an invalid code throws before this row changes anything.
            var scaleCode = ScaleBarcode.NormalizeCode(row.ScaleCode);

            // An explicit category id wins. Otherwise the name is looked up by key, and an unknown
            // name leaves the category as null.
            var categoryId = row.CategoryId
                ?? (categories.TryGetValue(ImportMatcher.Key(row.CategoryName), out var found) ? found : (Guid?)null);

            if (row.ExistingId is { } existingId)
            {
                var product = await this.db.Products
                    .FirstAsync(x => x.Id == existingId && x.TenantId == this.tenant.TenantId, ct);

                // A reference row (a product named only to stock it) changes none of its fields.
                if (row.ChangesFields)
                {
                    // Blank names, a null category and a null barcode each keep the product's
                    // current value. The ETA item code is always passed through unchanged.
                    product.Update(
                        string.IsNullOrWhiteSpace(row.NameAr) ? product.NameAr : row.NameAr,
                        string.IsNullOrWhiteSpace(row.NameEn) ? product.NameEn : row.NameEn,
                        categoryId ?? product.CategoryId,
                        row.Barcode ?? product.Barcode,
                        product.EtaItemCode);
                    if (row.Price is { } price)
                    {
                        // The price changes, but the product keeps its current currency.
                        product.UpdatePrice(price, product.Currency);
                    }

                    // An existing product uses the row's SoldBy value, while a new product uses
                    // EffectiveSoldBy.
                    Catalog.ProductSaleSettings.Apply(product, row.SoldBy, null, row.Decimals, null);
                    // A null scale code leaves an existing product's code alone. A new product
                    // always gets SetScaleCode, even when the code is null.
                    if (scaleCode is not null)
                    {
                        product.SetScaleCode(scaleCode);
                    }
                }

                // A product with no item of its own yet gets one, the same as a new product.
                if (row.CreatesItem)
                {
                    var own = this.NewItem(row, product.NameAr, product.NameEn);
                    product.LinkInventoryItem(own.Id);
                    newIds.Add(own.Id);
                }

                // The audit fields are stamped even for reference rows that change no fields.
                product.ModifiedBy = this.tenant.UserId.ToString();
                product.ModifiedAt = this.clock.GetUtcNow().UtcDateTime;
                // The item id recorded here is whatever item the product now links to: a newly
                // created one, an earlier one, or null.
                outcomes[row.RowId] = new ImportRowOutcome("updated", product.Id, product.InventoryItemId);
                continue;
            }

            // New products are always Simple, and a missing price becomes 0.
            var product2 = Product.Create(
                this.tenant.TenantId, row.NameAr, row.NameEn, ProductType.Simple, row.Price ?? 0m,
                categoryId: categoryId, barcode: row.Barcode);
            product2.CreatedBy = this.tenant.UserId.ToString();
            product2.CreatedAt = this.clock.GetUtcNow().UtcDateTime;
            Catalog.ProductSaleSettings.Apply(product2, row.EffectiveSoldBy, null, row.Decimals, null);
            product2.SetScaleCode(scaleCode);

            // A new product gets an item of its own, unless it is a recipe's dish: stocked, using
            // the base unit its sale way names.
            if (row.CreatesItem)
            {
                var item = this.NewItem(row, product2.NameAr, product2.NameEn);
                product2.LinkInventoryItem(item.Id);
                newIds.Add(item.Id);
            }

            this.db.Products.Add(product2);

            // When no item was created, the item id here is null. ItemIdOf on this row would then
            // throw.
            outcomes[row.RowId] = new ImportRowOutcome("created", product2.Id, product2.InventoryItemId);
        }

        await this.ZeroRowsAsync(newIds, ct);
        await this.db.SaveChangesAsync(ct);
    }

    /// <summary>A product's own default item: stocked, in the base unit the plan chose, tracked
    /// and costed as the plan says, with the item barcode the row gives.</summary>
    private InventoryItem NewItem(PlannedProduct row, string nameAr, string nameEn)
    {
        var item = InventoryItem.Create(
            this.tenant.TenantId, null, nameAr, nameEn, "Stocked", row.ItemTracking, row.NewItemUnitId ?? Guid.Empty, row.ItemCosting);

        // The SKU is always generated, in the same INV- plus 8 uppercase hex digits form as other
        // generated SKUs.
        item.SKU = $"INV-{item.Id.ToString("N").Substring(0, 8).ToUpperInvariant()}";
        item.Barcode = row.ItemBarcode;
        this.db.InventoryItems.Add(item);
        return item;
    }

    // ---- recipes ----

    private async Task RecipesAsync(
        ImportChangeSet changes, Dictionary<Guid, ImportRowOutcome> outcomes, CancellationToken ct)
    {
        // OrderBy buffers every dish id before the first iteration, so all dish lookups in
        // outcomes finish before the loop writes outcomes for the recipe lines. Recipes are
        // processed in dish-id order, not file order.
        var planned = changes.Recipes
            .Select(r => (r, dishId: r.Dish.ExistingId ?? outcomes[r.Dish.RowId!.Value].RecordId!.Value))
            .OrderBy(r => r.dishId);

        foreach (var (recipe, dishId) in planned)
        {
            // A product that holds stock directly cannot also draw it through a recipe.
            var holdsStock = await this.db.Products.AsNoTracking()
                .AnyAsync(p => p.Id == dishId && p.InventoryItemId != null, ct);

            if (holdsStock)
            {
                throw new DomainException("IMPORT_RECIPE_AND_DIRECT", "This product holds stock directly, so it cannot also have a recipe.");
            }

            // Each ingredient resolves to an existing item or to the item created for its import
            // row. An ingredient row that produced no item makes ItemIdOf throw.
            var lines = recipe.Lines
                .Select(l => new ProductRecipeWriter.Line(ItemIdOf(l.Ingredient, outcomes), l.Quantity, l.UnitId))
                .ToList();

            await this.EnsureRecipeAllowedAsync(changes, recipe, dishId, lines, ct);
            await ProductRecipeWriter.ReplaceAsync(this.db, this.tenant.TenantId, dishId, lines, ct);

            // Every line row of the recipe shares the dish's outcome and record id, and has no
            // item id.
            var outcome = recipe.Dish.ExistingId is null ? "created" : "updated";
            foreach (var line in recipe.Lines)
            {
                outcomes[line.RowId] = new ImportRowOutcome(outcome, dishId, null);
            }
        }
    }

    /// <summary>
    /// Rejects a recipe whose dish is timed, whose line units fall in a different unit group from
    /// their item's base unit, or, for dishes not among the file's products, one that fails the
    /// serial check.
    /// </summary>
    private async Task EnsureRecipeAllowedAsync(
        ImportChangeSet changes, PlannedRecipe recipe, Guid dishId, IReadOnlyList<ProductRecipeWriter.Line> lines, CancellationToken ct)
    {
        var product = await this.db.Products.AsNoTracking()
            .FirstAsync(p => p.Id == dishId && p.TenantId == this.tenant.TenantId, ct);

        // A timed product may still have an empty recipe; only a timed product with lines is
        // rejected.
        if (lines.Count > 0 && product.IsTimed)
        {
            throw new DomainException("TIMED_PRODUCT_INVALID", "A timed product draws no stock — it has no recipe.")
                { Details = new { field = "recipe" } };
        }

        var itemIds = lines.Select(l => l.InventoryItemId).Distinct().ToList();

        // Every line has to measure in the same unit group as its item.
        var itemUnits = await this.db.InventoryItems.AsNoTracking()
            .Where(i => i.TenantId == this.tenant.TenantId && itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, i => i.BaseUomId, ct);

        // Both the line units and the items' base units are loaded in one query, to find each
        // one's group.
        var unitIds = lines.Select(l => l.UomId).Concat(itemUnits.Values).Distinct().ToList();
        var groups = await this.db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => unitIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.GroupName, ct);

        foreach (var line in lines)
        {
            // A unit or item that is not found gives an empty group name. UnitGroups.Same then
            // decides whether that counts as a match.
            var lineGroup = groups.GetValueOrDefault(line.UomId) ?? string.Empty;
            var itemGroup = itemUnits.TryGetValue(line.InventoryItemId, out var itemUnit)
                ? groups.GetValueOrDefault(itemUnit) ?? string.Empty
                : string.Empty;

            if (!UnitGroups.Same(lineGroup, itemGroup))
            {
                throw new DomainException(
                    "UOM_GROUP_MISMATCH",
                    $"UOM group mismatch for inventory item {line.InventoryItemId}: line UOM group '{lineGroup}' does not match item base UOM group '{itemGroup}'.");
            }
        }

        // The dish is matched against the file's products by reference key, built the same way
        // whether the product is existing or new.
        var inFile = changes.Products.Any(p =>
            (p.ExistingId is { } id ? ImportRef.To(id) : ImportRef.NewFrom(p.RowId)).Key == recipe.Dish.Key);

        if (!inFile)
        {
            await Catalog.ProductSaleSettings.EnsureNotSerialAsync(this.db, product, itemIds, ct);
        }
    }

    // ---- opening stock ----

    private async Task OpeningStockAsync(
        ImportChangeSet changes, StoreRef store, Dictionary<Guid, ImportRowOutcome> outcomes, CancellationToken ct)
    {
        // These are tracked stock rows for this store, keyed by item. ToDictionaryAsync throws if
        // one item has two rows in the store.
        var stocks = await this.db.BranchStocks
            .Where(s => s.TenantId == this.tenant.TenantId && s.StoreId == store.StoreId)
            .ToDictionaryAsync(s => s.InventoryItemId, ct);

        // Items that have already had a non-zero opening quantity booked in this import.
        var booked = new HashSet<Guid>();

        foreach (var opening in changes.Openings)
        {
            var itemId = ItemIdOf(opening.Item, outcomes);
            var item = await this.db.InventoryItems.AsNoTracking()
                .FirstAsync(i => i.Id == itemId, ct);

            // Zero-quantity rows skip the duplicate check, so several of them can name one item.
            if (opening.BaseQuantity == 0)
            {
                // The row names the place only, so the place has to be created anyway.
                if (!stocks.ContainsKey(itemId))
                {
                    // The new row is stored in the map so a later row for the same item reuses it.
                    // Example: a zero row for item X followed by a row with 5 for X creates the
                    // place first, then books 5 into it as the existing stock.
                    stocks[itemId] = this.db.BranchStocks
                        .Add(BranchStock.Create(this.tenant.TenantId, store, itemId, 0m, 0m)).Entity;
                }

                continue;
            }

            // A second non-zero row for the same item throws, so one item gets at most one opening
            // booking.
            if (!booked.Add(itemId))
            {
                throw new DomainException("IMPORT_OPENING_COLLISION", "Two rows book an opening quantity into one item.");
            }

            stocks.TryGetValue(itemId, out var existing);
            // When there is no stock row yet, existing is null. The returned booking then carries
            // a new stock row, and it carries a new batch when the item keeps batches.
            var expected = OpeningStockBooking.Book(
                this.tenant.TenantId, store, itemId, opening.BaseQuantity, opening.BaseCost, item.BaseUomId, this.tenant.UserId, existing,
                BatchLedger.KeepsBatches(item));

            if (expected.NewStock is not null)
            {
                this.db.BranchStocks.Add(expected.NewStock);
                stocks[itemId] = expected.NewStock;
            }

            this.db.StockMovements.Add(expected.Movement);
            if (expected.NewBatch is not null)
            {
                this.db.BatchStocks.Add(expected.NewBatch);
            }
        }

        await this.db.SaveChangesAsync(ct);
    }

    // ---- batch lots ----

    private async Task LotsAsync(
        ImportChangeSet changes, StoreRef store, Dictionary<Guid, ImportRowOutcome> outcomes, CancellationToken ct)
    {
        // With no lot groups, nothing is saved or queried.
        if (changes.LotGroups.Count == 0)
        {
            return;
        }

        var createdItems = new Dictionary<string, Guid>();
        var newIds = new List<Guid>();

        // A packaged product without an item of its own gets a batch-tracked one first.
        foreach (var group in changes.LotGroups.Where(g => g.CreatesItem))
        {
            // A group that creates an item must name an existing product; `.Value` throws
            // otherwise.
            var productId = group.Product.ExistingId!.Value;
            var recipeRows = await this.db.ProductRecipes.AsNoTracking().AnyAsync(r => r.ProductId == productId, ct);

            if (recipeRows)
            {
                throw new DomainException("IMPORT_RECIPE_AND_DIRECT", "This product has a recipe, so it cannot also hold stock directly.");
            }

            var product = await this.db.Products
                .FirstAsync(p => p.Id == productId && p.TenantId == this.tenant.TenantId, ct);

            // The product's own item is batch-tracked with FEFO costing, in the group's base unit.
            var item = InventoryItem.Create(
                this.tenant.TenantId, null, product.NameAr, product.NameEn, "Stocked", "Batch", group.BaseUnitId, "FEFO");

            item.SKU = $"INV-{item.Id.ToString("N").Substring(0, 8).ToUpperInvariant()}";
            item.Barcode = group.ItemBarcode;
            this.db.InventoryItems.Add(item);

            product.LinkInventoryItem(item.Id);
            product.ModifiedBy = this.tenant.UserId.ToString();
            product.ModifiedAt = this.clock.GetUtcNow().UtcDateTime;

            // Created items are keyed by group key, so the second pass can find them.
            createdItems[group.Key] = item.Id;
            newIds.Add(item.Id);
        }

        await this.ZeroRowsAsync(newIds, ct);
        // This save comes before the second pass, because that pass reads items without tracking
        // and would not see unsaved new items.
        await this.db.SaveChangesAsync(ct);

        foreach (var group in changes.LotGroups)
        {
            // The item id comes, in order, from the group's existing item, the item created above,
            // or the item recorded for the group's product row.
            var itemId = group.ExistingItemId
                ?? (createdItems.TryGetValue(group.Key, out var createdId)
                    ? createdId
                    : outcomes[group.ProductRowId!.Value].ItemId!.Value);

            var item = await this.db.InventoryItems.AsNoTracking()
                .FirstAsync(i => i.Id == itemId && i.TenantId == this.tenant.TenantId, ct);

            if (item.TrackingMode != "Batch")
            {
                throw new DomainException("IMPORT_LOT_ITEM_NOT_BATCH", "Only a batch-tracked item takes lots.")
                    { Details = new { name_ar = item.NameAr, name_en = item.NameEn } };
            }

            var stock = await BatchLedger.GetOrCreateStockAsync(this.db, this.tenant.TenantId, store, itemId, ct);
            // Each group's store stock must be zero before its lots arrive. The zero rows added
            // for new items meet this rule.
            if (stock.CurrentStock != 0m)
            {
                throw new DomainException("IMPORT_ALREADY_STOCKED", "This item already has stock in this store.")
                    { Details = new { name_ar = item.NameAr, name_en = item.NameEn } };
            }

            // Lots are given in base quantities, so the item's base unit is passed as both unit
            // arguments of the receipt line.
            var unit = await this.db.UnitsOfMeasurement.AsNoTracking()
                .FirstAsync(u => u.Id == item.BaseUomId, ct);

            foreach (var lot in group.Lots)
            {
                var existing = await BatchLedger.FindLotAsync(this.db, this.tenant.TenantId, store, itemId, lot.BatchNumber, ct);
                // A lot number that already exists in this store is received into that lot and
                // reported as "updated".
                var merged = existing is not null;

                await StockReceipt.ReceiveAsync(
                    this.db,
                    this.tenant.TenantId,
                    this.tenant.UserId,
                    new StockReceiptLine(item, unit, unit, store, lot.BaseQuantity, lot.BaseCost, lot.BatchNumber, lot.ExpiryDate, null, null, null, null,
                        ReasonCode: MovementReasonCodes.OpeningStock),
                    ct);

                // The lot is looked up again after the receipt to get the batch id for the row
                // outcome.
                var batch = await BatchLedger.FindLotAsync(this.db, this.tenant.TenantId, store, itemId, lot.BatchNumber, ct)
                    ?? throw new InvalidOperationException("A received lot was not found in this unit of work.");

                outcomes[lot.RowId] = new ImportRowOutcome(merged ? "updated" : "created", batch.Id, itemId);
            }
        }

        await this.db.SaveChangesAsync(ct);
    }

    // ---- helpers ----

    private async Task ZeroRowsAsync(IEnumerable<Guid> itemIds, CancellationToken ct)
    {
        // Only active selling stores of this tenant that belong to an active branch count.
        var stores = (await this.db.Stores.AsNoTracking()
            .Where(s => s.TenantId == this.tenant.TenantId && s.IsSellingStore && s.IsActive)
            .Join(this.db.Branches.AsNoTracking().Where(b => b.IsActive), s => s.BranchId, b => b.Id, (s, _) => s)
            .ToListAsync(ct))
            .Select(StoreDirectory.RefOf)
            .ToList();

        foreach (var itemId in itemIds)
        {
            foreach (var store in stores)
            {
                this.db.BranchStocks.Add(BranchStock.Create(this.tenant.TenantId, store, itemId, 0m, 0m));
            }
        }
    }
}
