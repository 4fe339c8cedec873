/*
 * Replaces the recipe of one product in the current tenant, where a recipe is a list of inventory
 * item lines, each with a quantity and a unit of measurement, and returns the stored lines. The
 * product is read first: a non-empty recipe is rejected if the product is timed or linked directly
 * to an inventory item. For a non-empty recipe, every referenced item and unit must exist in the
 * tenant, each line's unit must share a group with its item's base unit, and a product not sold by
 * unit may not use serial-tracked items. An empty line list skips these checks and goes straight
 * to the writer. The write runs in a transaction inside ProductRecipeWriter's lock-race guard, and
 * the result is reloaded from the database.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Import;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.Services;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// Handles SetProductRecipeCommand and answers with the product's recipe lines as read back after
/// the write.
/// </summary>
public class SetProductRecipeCommandHandler : IRequestHandler<SetProductRecipeCommand, List<RecipeLineDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<SetProductRecipeCommandHandler> _logger;
    private readonly IImportWriteFailureClassifier _failures;

    public SetProductRecipeCommandHandler(ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<SetProductRecipeCommandHandler> logger, IImportWriteFailureClassifier failures)
    {
        _tenant = tenant; _db = db; _logger = logger; _failures = failures;
    }

    public async Task<List<RecipeLineDto>> Handle(SetProductRecipeCommand request, CancellationToken ct)
    {
        var tenantId = _tenant.TenantId;
        _logger.LogInformation("Setting product recipe for product {ProductId}, tenant {TenantId}", request.ProductId, tenantId);

        // Validate product exists and determine sold-by mode
        var productInfo = await _db.Products.AsNoTracking()
            .Where(p => p.Id == request.ProductId && p.TenantId == tenantId)
            .Select(p => new { p.InventoryItemId, p.SoldBy, p.TimedBlockMinutes })
            .FirstOrDefaultAsync(ct);

        // The query filters by tenant, so a product that belongs to another tenant is reported as
        // not found, just like one that does not exist.
        if (productInfo == null)
            throw new NotFoundException("Product", request.ProductId);

        // Bill of materials (recipe) and timed sessions are alternatives for
        // the same product: a timed product draws no stock, so it may have
        // no recipe lines, but clearing its recipe is allowed.
        if (request.Lines.Count > 0 && productInfo.TimedBlockMinutes > 0)
            throw new DomainException("TIMED_PRODUCT_INVALID", "A timed product draws no stock — it has no recipe.")
            { Details = new { field = "recipe" } };

        // Only a non-empty recipe conflicts with a direct link, so an empty list can still be sent
        // for a directly linked product.
        if (request.Lines.Count > 0 && productInfo.InventoryItemId.HasValue)
            throw new DomainException("RECIPE_AND_DIRECT_CONFLICT", "Cannot use recipe when product has a direct inventory link. Unlink first.");

        // Validate all InventoryItem IDs exist
        if (request.Lines.Count > 0)
        {
            // Ids are made distinct so the row count can be compared with the id count. For
            // example, two lines for item A and one for item B give two ids, and two rows are
            // expected.
            var itemIds = request.Lines.Select(l => l.InventoryItemId).Distinct().ToList();
            var items = await _db.InventoryItems.AsNoTracking()
                .Where(i => i.TenantId == tenantId && itemIds.Contains(i.Id))
                .ToListAsync(ct);

            if (items.Count != itemIds.Count)
            {
                var found = items.Select(i => i.Id).ToHashSet();
                var missing = itemIds.Except(found);
                // All missing ids are reported together, joined with ", ".
                throw new NotFoundException("InventoryItem", string.Join(", ", missing));
            }

            // Validate all UOM IDs exist
            var uomIds = request.Lines.Select(l => l.UomId).Distinct().ToList();
            var uoms = await _db.UnitsOfMeasurement.AsNoTracking()
                .Where(u => u.TenantId == tenantId && uomIds.Contains(u.Id))
                .ToListAsync(ct);

            if (uoms.Count != uomIds.Count)
            {
                var found = uoms.Select(u => u.Id).ToHashSet();
                var missing = uomIds.Except(found);
                throw new NotFoundException("UnitOfMeasurement", string.Join(", ", missing));
            }

            // Maps each line unit to its group name for the group comparison below.
            var uomById = uoms.ToDictionary(u => u.Id, u => u.GroupName);

            var baseUomIds = items.Select(i => i.BaseUomId).Distinct().ToList();
            // Loads the base unit of every found item, so each line's unit group can be compared
            // with its item's base unit group.
            var itemBaseUoms = await _db.UnitsOfMeasurement.AsNoTracking()
                .Where(u => baseUomIds.Contains(u.Id))
                .ToListAsync(ct);
            var itemBaseUomGroup = itemBaseUoms.ToDictionary(u => u.Id, u => u.GroupName);
            var itemById = items.ToDictionary(i => i.Id, i => i.BaseUomId);

            foreach (var l in request.Lines)
            {
                var itemBase = itemById[l.InventoryItemId];
                var selected = uomById[l.UomId];
                var baseG = itemBaseUomGroup[itemBase];
                // UnitGroups.Same decides the match, and the first mismatching line stops the
                // request with both group names in the message.
                if (!UnitGroups.Same(selected, baseG))
                    throw new DomainException("UOM_GROUP_MISMATCH",
                        $"UOM group mismatch for inventory item {l.InventoryItemId}: "
                        + $"line UOM group '{selected}' does not match item base UOM group '{baseG}'.");
            }

            // Runs only when SoldBy is not Unit, and one serial-tracked item among the recipe's
            // items is enough to reject it.
            if (productInfo.SoldBy != ProductSoldBy.Unit
                && items.Any(i => i.TrackingMode == "Serial"))
                throw new DomainException("SOLD_BY_SERIAL_CONFLICT",
                    "A product sold by weight or length cannot use a serial-tracked item: a serial is one physical unit.");
        }

        // One transaction, one place: the same writer the importers use.
        await ProductRecipeWriter.GuardLockRaceAsync(_db, _failures, async () =>
        {
            // The transaction is opened inside the guarded delegate, so it covers only the guarded
            // work. EF Core rolls it back on disposal if CommitAsync is not reached.
            await using var transaction = await _db.Database.BeginTransactionAsync(ct);
            // Every request line, duplicates included, is passed to the writer in request order.
            await ProductRecipeWriter.ReplaceAsync(_db, tenantId, request.ProductId,
                request.Lines.Select(l => new ProductRecipeWriter.Line(l.InventoryItemId, l.Quantity, l.UomId)).ToList(), ct);
            await transaction.CommitAsync(ct);
        });

        _logger.LogInformation("Product recipe set for product {ProductId} with {LineCount} lines",
            request.ProductId, request.Lines.Count);

        // Reads the lines back rather than echoing the request, so the result shows what the
        // writer stored.
        return await LoadRecipeLinesAsync(_db, request.ProductId, tenantId, ct);
    }

    internal static async Task<List<RecipeLineDto>> LoadRecipeLinesAsync(
        ITenantDbContext db, Guid productId, Guid tenantId, CancellationToken ct)
    {
        // Inner joins drop any recipe row whose item or unit is not found. No ordering is applied,
        // so lines come back in whatever order the database returns.
        return await db.ProductRecipes.AsNoTracking()
            .Where(r => r.ProductId == productId && r.TenantId == tenantId)
            .Join(db.InventoryItems, r => r.InventoryItemId, i => i.Id, (r, i) => new { r, i })
            .Join(db.UnitsOfMeasurement, x => x.r.UomId, u => u.Id, (x, u) => new RecipeLineDto(
                x.r.InventoryItemId, x.i.NameAr, x.i.NameEn, x.r.Quantity, x.r.UomId, u.Name, u.NameAr))
            .ToListAsync(ct);
    }
}
