using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Commands;

// The request record (sets opening stock for products in one additive step; inventory:receive, Inventory
// feature, audited) is declared in SetOpeningStockCommand.cs.

/// <summary>
/// Applies opening stock row by row.
///
/// Products with no inventory item yet are given one, so they need no separate
/// step.
/// </summary>
public class SetOpeningStockCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    Alnerio.Application.Import.IImportWriteFailureClassifier failures,
    ILogger<SetOpeningStockCommandHandler> logger
) : IRequestHandler<SetOpeningStockCommand, ImportResultDto>
{
    private const int MaxRows = 1000;

    public async Task<ImportResultDto> Handle(SetOpeningStockCommand request, CancellationToken ct)
    {
        ImportResultDto? result = null;
        await Alnerio.Application.Inventory.Services.ProductRecipeWriter.GuardLockRaceAsync(
            db,
            failures,
            async () => result = await WriteAsync(request, ct));
        return result!;
    }

    private async Task<ImportResultDto> WriteAsync(SetOpeningStockCommand request, CancellationToken ct)
    {
        var tid = tenant.TenantId;
        var errors = new List<ImportErrorDto>();
        // Over the limit, the whole request is refused before any read. The total and the failed
        // count both equal the row count, and the error is reported on row 0.
        if (request.Rows.Count > MaxRows)
        {
            errors.Add(new ImportErrorDto(0, "Rows",
                $"Maximum {MaxRows} rows allowed per import.",
                "IMPORT_TOO_MANY_ROWS",
                ImportErrorDto.With("max", MaxRows)));
            return new ImportResultDto(request.Rows.Count, 0, request.Rows.Count, errors);
        }

        var resolvedBranch = tenant.BranchId;
        // A missing branch and an empty Guid both become Guid.Empty, so the fallback query below
        // handles both.
        var branchId = resolvedBranch.HasValue ? resolvedBranch.GetValueOrDefault() : Guid.Empty;

        if (branchId == Guid.Empty)
        {
            // The fallback prefers the default branch. Among equals, the earliest created wins,
            // then the lowest Id, so the choice is stable when several branches qualify.
            branchId = await db.Branches.AsNoTracking()
                .Where(b => b.TenantId == tid && b.IsActive)
                .OrderByDescending(b => b.IsDefault)
                .ThenBy(b => b.CreatedAt)
                .ThenBy(b => b.Id)
                .Select(b => b.Id)
                .FirstOrDefaultAsync(ct);
        }

        if (branchId == Guid.Empty)
        {
            errors.Add(new ImportErrorDto(0, "Branch", "No branch found for this tenant.", "IMPORT_NO_BRANCH"));
            return new ImportResultDto(request.Rows.Count, 0, request.Rows.Count, errors);
        }

        // Stock writes below must be atomic.
        await using var stockTx = await Alnerio.Application.Inventory.Stores.StoreTransactions.BeginOrJoinAsync(db, ct);

        // The operator-chosen store, or — when none is supplied — the first (seeded
        // main) store.
        var store = await Alnerio.Application.Inventory.Stores.StoreDirectory.ResolveForWriteAsync(
            db, tid, branchId, request.StoreId, ct);

        // When the store written to is not the branch's selling store, a newly
        // minted item also gets an empty row on the selling store.
        var sellingId = await Alnerio.Application.Inventory.Stores.StoreDirectory.SellingStoreIdAsync(db, tid, branchId, ct);
        // A second store is resolved only when a selling store exists and differs from the target.
        // Otherwise sellingStore stays null and no extra empty row is minted.
        StoreRef? sellingStore = sellingId is { } sid && sid != store.StoreId
            ? await Alnerio.Application.Inventory.Stores.StoreDirectory.ResolveAsync(db, tid, branchId, sid, ct)
            : null;

        // Default unit for imported products
        var uomId = await db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => u.TenantId == tid && u.Name == "pcs")
            .Select(u => u.Id)
            .FirstOrDefaultAsync(ct);

        if (uomId == Guid.Empty)
        {
            errors.Add(new ImportErrorDto(0, "Uom", "Default unit 'pcs' not found.", "IMPORT_DEFAULT_UOM_MISSING"));
            return new ImportResultDto(request.Rows.Count, 0, request.Rows.Count, errors);
        }

        // Products — resolved by English name, Arabic name or barcode.
        var products = await db.Products
            .Where(p => p.TenantId == tid && p.IsActive)
            .ToListAsync(ct);

        // The names and the barcode share one case-insensitive key space. TryAdd keeps the first
        // product loaded for a clashing key, so later products with the same name or barcode
        // cannot be reached by that key.
        var productByName = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in products)
        {
            if (!string.IsNullOrWhiteSpace(p.NameEn))
                productByName.TryAdd(p.NameEn.Trim(), p);
            if (!string.IsNullOrWhiteSpace(p.NameAr))
                productByName.TryAdd(p.NameAr.Trim(), p);
            if (!string.IsNullOrWhiteSpace(p.Barcode))
                productByName.TryAdd(p.Barcode.Trim(), p);
        }

        // Inventory items
        var linkedItemIds = products
            .Where(p => p.InventoryItemId.HasValue)
            .Select(p => p.InventoryItemId!.Value)
            .Distinct()
            .ToList();

        // Items that already hold stock in this store.
        var liveIds = (await db.BranchStocks.AsNoTracking()
                .Where(s => s.TenantId == tid && s.StoreId == store.StoreId && s.CurrentStock > 0)
                .Select(s => s.InventoryItemId)
                .ToListAsync(ct)).ToHashSet();

        // rows already at 0 in this store can be reused instead of creating new ones.
        var branchStockByItem = await db.BranchStocks
            .Where(s => s.TenantId == tid && s.StoreId == store.StoreId && s.CurrentStock <= 0)
            .ToDictionaryAsync(s => s.InventoryItemId, ct);

        // This is keyed only by item id. Items linked from this tenant's products are the only
        // ones requested.
        var inventoryItems = await db.InventoryItems.AsNoTracking()
            .Where(i => linkedItemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // Products made from a recipe; their stock comes from their ingredients.
        var recipeProductIds = (await db.ProductRecipes.AsNoTracking()
            .Where(r => r.TenantId == tid)
            .Select(r => r.ProductId)
            .Distinct()
            .ToListAsync(ct)).ToHashSet();

        var itemsToCreate = new List<InventoryItem>();
        // Which product each newly-minted item belongs to.
        var newProducts = new List<Product>();
        var newlyCreatedBarcode = new Dictionary<Guid, string>();
        var newStockRows = new List<BranchStock>();
        var movements = new List<StockMovement>();
        var batchesToCreate = new List<BatchStock>();
        var success = 0;

        for (int i = 0; i < request.Rows.Count; i++)
        {
            var row = request.Rows[i];
            // Row numbers are 1-based. Row 0 is reserved for request-level errors such as the row
            // limit or a missing branch.
            var rowNum = i + 1;

            var productLookup = row.Product?.Trim() ?? string.Empty;
            if (productLookup.Length == 0)
            {
                errors.Add(new ImportErrorDto(rowNum, "Product",
                    "Product name or barcode is required.",
                    "IMPORT_PRODUCT_REQUIRED"));
                continue;
            }

            if (!productByName.TryGetValue(productLookup, out var foundProduct))
            {
                errors.Add(new ImportErrorDto(rowNum, "Product",
                    $"Product '{productLookup}' not found.",
                    "IMPORT_PRODUCT_NOT_FOUND",
                    ImportErrorDto.With("value", productLookup)));
                continue;
            }

            // A missing quantity becomes 0 and is refused. A missing cost becomes 0 and is
            // accepted, so a row can book stock at zero cost.
            var quantity = row.Quantity ?? 0;
            if (quantity <= 0)
            {
                errors.Add(new ImportErrorDto(rowNum, "Quantity", "Quantity must be greater than zero.", "IMPORT_QUANTITY_NOT_POSITIVE"));
                continue;
            }

            var cost = row.Cost ?? 0m;
            if (cost < 0)
            {
                errors.Add(new ImportErrorDto(rowNum, "Cost", "Cost cannot be negative.", "IMPORT_COST_NEGATIVE"));
                continue;
            }

            // Resolve the product's inventory item — or mint one when the product
            // has none yet.
            Guid itemId;
            if (foundProduct.InventoryItemId.HasValue)
            {
                itemId = foundProduct.InventoryItemId.Value;

                if (inventoryItems.TryGetValue(itemId, out var existing) && existing.TrackingMode == "Serial")
                {
                    errors.Add(new ImportErrorDto(rowNum, "Product",
                        $"'{productLookup}' is tracked by serial number. Receive its stock with the serial numbers instead.",
                        "IMPORT_SERIAL_TRACKED",
                        ImportErrorDto.With("value", productLookup)));
                    continue;
                }

                // Already stocked in this store must not be double-written — this
                // flow is additive, so it runs once per product.
                if (liveIds.Contains(itemId))
                {
                    errors.Add(new ImportErrorDto(rowNum, "Product", $"'{productLookup}' already has opening stock.", "IMPORT_ALREADY_STOCKED",
                        ImportErrorDto.With("value", productLookup)));
                    continue;
                }
            }
            else
            {
                // A product made from a recipe must not also receive opening
                // stock directly — that is the double-count, not a new product.
                // Checked BEFORE minting an item: a refused row must not leave an
                // inventory item behind.
                if (recipeProductIds.Contains(foundProduct.Id))
                {
                    errors.Add(new ImportErrorDto(rowNum, "Product",
                        $"'{productLookup}' is made from a recipe, so its stock comes from its ingredients. Receive those instead.",
                        "IMPORT_RECIPE_AND_DIRECT",
                        new Dictionary<string, string?> { ["value"] = productLookup, ["context"] = "opening" }));
                    continue;
                }

                // A timed product tracks no stock.
                if (foundProduct.IsTimed)
                {
                    errors.Add(new ImportErrorDto(rowNum, "Product",
                        $"'{productLookup}' is priced by time and tracks no stock.",
                        "IMPORT_TIMED_PRODUCT",
                        ImportErrorDto.With("value", productLookup)));
                    continue;
                }

                var mintedItem = InventoryItem.Create(
                    tenantId: tid,
                    sku: null,
                    nameAr: foundProduct.NameAr,
                    nameEn: foundProduct.NameEn,
                    itemType: "Stocked",
                    trackingMode: "Basic",
                    baseUomId: uomId,
                    costingMethod: "WeightedAverage");
                mintedItem.Barcode = foundProduct.Barcode;

                itemsToCreate.Add(mintedItem);
                // Linking happens on a tracked Product, because db.Products was loaded without
                // AsNoTracking. The new link is saved with the rest by SaveChangesAsync.
                foundProduct.LinkInventoryItem(mintedItem.Id);
                newProducts.Add(foundProduct);
                // The key is the product id, not the item id. The value is the text the row used
                // (name or barcode), so the conflict message below names the product the way the
                // operator typed it.
                newlyCreatedBarcode[foundProduct.Id] = productLookup;
                if (sellingStore is { } sellingRef)
                    newStockRows.Add(BranchStock.Create(tid, sellingRef, mintedItem.Id, 0, 0, null));
                itemId = mintedItem.Id;
            }

            // Remove hands the zero-stock row to at most one booking. A later row for the same
            // item finds nothing, although liveIds already refuses it first.
            branchStockByItem.Remove(itemId, out var existingRow);

            // A freshly minted item is never in inventoryItems, because that dictionary was loaded
            // before the loop. So a new item is always booked as not batch-kept here.
            var isBatch = inventoryItems.TryGetValue(itemId, out var itemInfo)
                && Alnerio.Application.Inventory.Services.BatchLedger.KeepsBatches(itemInfo);

            var booked = Alnerio.Application.Inventory.Services.OpeningStockBooking.Book(
                tid, store, itemId, quantity, cost, uomId, tenant.UserId,
                existingRow, isBatch);
            if (booked.NewStock is not null)
                newStockRows.Add(booked.NewStock);
            movements.Add(booked.Movement);
            if (booked.NewBatch is not null)
                batchesToCreate.Add(booked.NewBatch);

            // Marking the item live makes a second row for the same product later in this request
            // fail as already stocked, rather than booking twice. This also covers items minted in
            // this run.
            liveIds.Add(itemId);
            success++;
        }

        if (itemsToCreate.Count > 0)
            db.InventoryItems.AddRange(itemsToCreate);

        if (newStockRows.Count > 0)
            db.BranchStocks.AddRange(newStockRows);

        if (movements.Count > 0)
            db.StockMovements.AddRange(movements);

        if (batchesToCreate.Count > 0)
            db.BatchStocks.AddRange(batchesToCreate);

        // When no row succeeded, nothing is saved and the recipe re-check is skipped. The
        // transaction is still committed below if one was opened.
        if (success > 0)
        {
            await db.SaveChangesAsync(ct);

            // Re-check each newly-linked product at commit time: a recipe added
            // meanwhile would give it a second stock line. Name the product rather
            // than commit silently. Per product, in a stable order, so two
            // concurrent writers take the locks in the same order.
            foreach (var linked in newProducts.OrderBy(p => p.Id))
            {
                // Re-checked only after SaveChangesAsync, inside the open transaction, so the lock
                // and the query see this write. Throwing here abandons the whole batch, which is
                // why the message says nothing was saved.
                await Alnerio.Application.Inventory.Services.ProductRecipeWriter.LockAsync(db, linked.Id, ct);
                var hasRecipeNow = await db.ProductRecipes.AsNoTracking()
                    .AnyAsync(r => r.ProductId == linked.Id && r.TenantId == tid, ct);
                if (hasRecipeNow)
                {
                    throw new DomainException(
                        "OPENING_STOCK_RECIPE_ADDED",
                        $"'{newlyCreatedBarcode[linked.Id]}' was given a recipe while this was saving, so nothing was saved. Save again.")
                    {
                        Details = new { product = newlyCreatedBarcode[linked.Id] },
                    };
                }
            }
        }

        // stockTx can be null, which lets this handler join an outer transaction. In that case
        // committing is left to the outer owner.
        if (stockTx is not null)
            await stockTx.CommitAsync(ct);

        logger.LogInformation("Opening stock for tenant {TenantId}: {Success} set, {Errors} errors",
            tid, success, errors.Count);

        // The total counts every input row. The failed count equals the number of errors, with one
        // error per refused row.
        return new ImportResultDto(request.Rows.Count, success, errors.Count, errors);
    }
}
