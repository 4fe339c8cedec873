/*
 * Adds a product to a POS ticket and returns the reloaded ticket. AttemptAsync validates the
 * product, menu, quantity, variant, required modifiers, serial number and stock, and reads recipe
 * substitutes. It then either merges the quantity into a matching unsent line or builds a new
 * line. Inside one transaction it moves daily availability, saves, recalculates subtotal and
 * taxes, and updates the ticket row only if its state and paid amount are unchanged. Handle runs
 * that attempt through DailyAvailabilityRetry, then publishes availability moves, the status
 * follow-up, the state-change and line-added events, and reloads the ticket.
 */
using Alnerio.Application.Catalog.DailyAvailability;
using Alnerio.Application.Common.Idempotency;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Automation.Events;
using Alnerio.Domain.Catalog.Pricing;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Enums;
using Alnerio.Domain.POS;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.Events;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public class AddOrderCommandHandler : IRequestHandler<AddOrderCommand, TicketDto>
{
    private readonly DailyAvailabilityLedger _availability;
    private readonly AutoTaxService _autoTaxService;
    private readonly IMediator _mediator;
    /// <summary>
    /// Shared between the attempt and Handle: AttemptAsync sets its PendingOutcome inside the
    /// transaction, and Handle calls AfterCommitPendingAsync once the attempt has returned.
    /// </summary>
    private readonly TicketStatusFollow _follow;
    private readonly TimeProvider _clock;
    private readonly ITenantDbContext _db;
    private readonly ILogger<AddOrderCommandHandler> _logger;
    private readonly TillWriteKeys _tillWriteKeys;

    public AddOrderCommandHandler(
        ITenantDbContext db,
        IMediator mediator,
        AutoTaxService autoTaxService,
        TimeProvider clock,
        DailyAvailabilityLedger availability,
        TicketStatusFollow follow,
        TillWriteKeys tillWriteKeys,
        ILogger<AddOrderCommandHandler> logger)
    {
        _db = db;
        _mediator = mediator;
        _autoTaxService = autoTaxService;
        _clock = clock;
        _availability = availability;
        _follow = follow;
        _tillWriteKeys = tillWriteKeys;
        _logger = logger;
    }

    public async Task<TicketDto> Handle(AddOrderCommand request, CancellationToken ct)
    {
        // Assigned here so the variable is definitely set; the lambda below replaces it, and the
        // instance left after the last run is the one published.
        var pending = new AvailabilityPending();

        var (ticketInfo, newState, newSubtotal, taxResult, orderLineId, effectiveQuantity) =
            await DailyAvailabilityRetry.RunAsync(_db, _logger, () =>
            {
                // If the lambda runs more than once, each run starts with an empty collector, so
                // only the moves recorded by the final run reach PublishAsync.
                pending = new AvailabilityPending();
                return AttemptAsync(request, pending, ct);
            });

        _logger.LogInformation("Order added to ticket {TicketId}, new subtotal {Subtotal}",
            request.TicketId, newSubtotal);

        // Runs after AttemptAsync has committed its transaction, so availability is published only
        // for stored changes.
        await _availability.PublishAsync(pending, ct);
        // Consumes the PendingOutcome that AttemptAsync cleared and, when a balance remained, set
        // before committing.
        await _follow.AfterCommitPendingAsync(ct);

        // ticketInfo is the snapshot read before the update, so this fires only for the New to
        // Open move. A Paid ticket reopened by the new total is not announced here, because its
        // snapshot state is "Paid".
        if (ticketInfo.State == "New" && newState == "Open")
        {
            await _mediator.Publish(new TicketStateChangedDomainEvent(
                ticketInfo.Id, ticketInfo.TenantId, ticketInfo.BranchId, ticketInfo.CreatedByUserId,
                "New", "Open", taxResult.GrandTotal, ticketInfo.TotalPaid, ticketInfo.Currency, ticketInfo.DepartmentId, ticketInfo.TicketTypeId), ct);
        }

        // Counted after commit, so the new line is included; a merged line leaves the count
        // unchanged.
        var lineCount = await _db.OrderLines.CountAsync(ol => ol.TicketId == ticketInfo.Id, ct);

        // effectiveQuantity is the quantity actually drawn: for a serial sale it is 1 whatever the
        // request said.
        await _mediator.Publish(new OrderLineAddedEvent(
            ticketInfo.Id, ticketInfo.TenantId, ticketInfo.BranchId, ticketInfo.CreatedByUserId,
            orderLineId, request.ProductId, effectiveQuantity, lineCount, ticketInfo.DepartmentId, ticketInfo.TicketTypeId), ct);

        // Reloads from the database so the returned DTO reflects the committed subtotal, taxes,
        // state and lines.
        return await TicketOperations.ReloadAndMapAsync(
            _db, request.TicketId, ct, await _availability.TodayAsync(ct));
    }

    /// <summary>
    /// Reads with AsNoTracking for validation. Only a merged existing line and a newly added line
    /// are tracked, so SaveChangesAsync writes just that line and its children. It returns
    /// everything Handle needs for events and logging.
    /// </summary>
    private async Task<Added> AttemptAsync(
        AddOrderCommand request, AvailabilityPending pending, CancellationToken ct)
    {
        _logger.LogInformation("Adding order to ticket {TicketId} for product {ProductId}, quantity {Quantity}",
            request.TicketId, request.ProductId, request.Quantity);

        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == request.ProductId, ct)
            ?? throw new NotFoundException("Product", request.ProductId);

        if (product.IsTimed)
            throw new DomainException("TIMED_PRODUCT_NEEDS_TIMER", "A timed product is sold by starting its session.");

        if (!product.IsActive)
            throw new DomainException("PRODUCT_INACTIVE", "This product is switched off.");

        // Untracked snapshot; its State and TotalPaid later guard the conditional ticket update,
        // so a change by another terminal in between makes that update match no row.
        var ticketInfo = await _db.Tickets.AsNoTracking().FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException("Ticket", request.TicketId);

        TicketOperations.EnsureModifiable(ticketInfo);

        var catalog = await DepartmentPricing.LoadAsync(_db, ticketInfo.DepartmentId, ct, product.Id);
        DepartmentPricing.EnsureOnMenu(catalog, product);

        // A barcode-weighed scale product sells at the weighed KG, not one by one.
        var quantity = request.ScaleBarcode is not null
            ? await ScaleSticker.QuantityAsync(_db, product, request.ScaleBarcode, ct)
            : request.Quantity;

        // Quantity rules apply only to plain sales: a scale sale takes its quantity from the
        // sticker, and a serial sale is forced to one unit further down.
        if (request.ScaleBarcode is null && string.IsNullOrWhiteSpace(request.SerialNumber))
            Alnerio.Domain.POS.QuantityRules.Validate(request.Quantity, product.UnitCode, product.QuantityDecimals);

        await _availability.EnsureCurrentAsync(ticketInfo.BranchId, [product.Id], ct);

        // A null modifier list is treated as empty, so hasModifiers is then false and the line may
        // merge.
        var modifiers = await DepartmentPricing.ResolveModifiersAsync(
            _db,
            product,
            catalog.Prices,
            [.. (request.Modifiers ?? []).Select(m => m.ModifierId)],
            ct);

        // A product sold in different styles must arrive as one of its active variants.
        if (product.ProductType == Alnerio.Domain.Catalog.Enums.ProductType.Variant && request.VariantId is null
            && await _db.ProductVariants.AsNoTracking()
                .AnyAsync(v => v.ProductId == request.ProductId && v.TenantId == ticketInfo.TenantId && v.IsActive, ct))
            throw new DomainException("VARIANT_REQUIRED", "A variant must be selected for this product.");

        var requiredGroups = await _db.ProductModifierGroups.AsNoTracking()
            .Where(g => g.ProductId == request.ProductId && g.TenantId == ticketInfo.TenantId && g.IsRequired)
            .ToListAsync(ct);

        if (requiredGroups.Count > 0)
        {
            var requiredGroupIds = requiredGroups.Select(g => g.Id).ToList();
            // Maps each modifier of the required groups to its group; selected modifiers outside
            // those groups are ignored when counting.
            var groupByModifierId = await _db.ProductModifiers.AsNoTracking()
                .Where(m => requiredGroupIds.Contains(m.ModifierGroupId) && m.TenantId == ticketInfo.TenantId)
                .ToDictionaryAsync(m => m.Id, m => m.ModifierGroupId, ct);

            var selectedPerGroup = modifiers
                .Where(m => groupByModifierId.ContainsKey(m.Id))
                .GroupBy(m => groupByModifierId[m.Id])
                .ToDictionary(g => g.Key, g => g.Count());

            foreach (var group in requiredGroups)
            {
                var selectedCount = selectedPerGroup.GetValueOrDefault(group.Id, 0);
                // A required group always needs at least one pick. With MinSelections 0 the
                // requirement is 1; with MinSelections 3 and two picks, 2 < 3 throws with both
                // group names in Details.
                var required = Math.Max(1, group.MinSelections);
                if (selectedCount < required)
                    throw new DomainException(
                        "REQUIRED_MODIFIER_MISSING",
                        $"Modifier group '{group.NameEn}' requires at least {required} selection(s).")
                    {
                        Details = new { groupNameAr = group.NameAr, groupNameEn = group.NameEn, minSelections = required }
                    };
            }
        }

        // Without a serial number, a product whose own inventory item is serial-tracked is
        // rejected; supplying one defers the checks to the serial block.
        if (product.InventoryItemId.HasValue && string.IsNullOrWhiteSpace(request.SerialNumber))
        {
            var trackingMode = await _db.InventoryItems.AsNoTracking()
                .Where(i => i.Id == product.InventoryItemId.Value)
                .Select(i => i.TrackingMode)
                .FirstOrDefaultAsync(ct);

            if (trackingMode == "Serial")
                throw new DomainException("SERIAL_REQUIRED", "This product is serial-tracked; a serial number must be selected.");
        }

        // Stock is checked in inventory units: quantity 2 with an InventoryUnitFactor of 0.5 asks
        // for 1 unit of the linked item.
        await SellableLotStock.EnsureCanSellAsync(
            _db, ticketInfo.TenantId, ticketInfo.BranchId, ticketInfo.Id,
            product.InventoryItemId, quantity * product.InventoryUnitFactor,
            replacingOrderLineId: null, _clock, ct);

        ProductVariantEntity? variant = null;
        if (request.VariantId.HasValue)
        {
            // The variant must belong to this product and tenant and be active; anything else is
            // reported as not found rather than ignored.
            variant = await _db.ProductVariants.AsNoTracking()
                .FirstOrDefaultAsync(v => v.Id == request.VariantId && v.ProductId == request.ProductId
                    && v.TenantId == ticketInfo.TenantId && v.IsActive, ct)
                ?? throw new NotFoundException("ProductVariant", request.VariantId.Value);
        }

        var effectiveUnitPrice = DepartmentPricing.UnitPrice(catalog, product, variant);

        // Display name: base product name, with the variant appended when one is selected.
        var nameAr = variant is null ? product.NameAr : $"{product.NameAr} — {variant.NameAr}";
        var nameEn = variant is null ? product.NameEn : $"{product.NameEn} — {variant.NameEn}";

        // These lookups stay empty unless recipe customizations were sent; the customization loop
        // below reads recipes, substitutesByRecipe and substituteById.
        List<Alnerio.Domain.Inventory.Entities.ProductRecipe> recipes = [];
        var substitutesByRecipe = new Dictionary<Guid, List<Alnerio.Domain.Inventory.Entities.RecipeSubstituteOption>>();
        var substituteById = new Dictionary<Guid, Alnerio.Domain.Inventory.Aggregates.InventoryItem>();
        var uomById = new Dictionary<Guid, Alnerio.Domain.Inventory.Entities.UnitOfMeasurement>();

        if (request.RecipeCustomizations is { Count: > 0 })
        {
            recipes = await _db.ProductRecipes
                .Include(r => r.Substitutes)
                .Include(r => r.InventoryItem)
                .AsNoTracking()
                .Where(r => r.ProductId == request.ProductId)
                .ToListAsync(ct);

            // Keys are recipe ids, so each ingredient's allowed substitutes can be looked up when
            // a Substitute action names it.
            substitutesByRecipe = recipes.ToDictionary(r => r.Id, r => r.Substitutes.ToList());

            var substituteIds = request.RecipeCustomizations
                .Where(c => c.SubstituteInventoryItemId.HasValue)
                .Select(c => c.SubstituteInventoryItemId!.Value)
                .Distinct()
                .ToList();

            if (substituteIds.Count > 0)
            {
                // Filtered by tenant, so a substitute id from another tenant is absent and later
                // fails as SUBSTITUTE_NOT_FOUND.
                substituteById = await _db.InventoryItems.AsNoTracking()
                    .Where(i => i.TenantId == ticketInfo.TenantId && substituteIds.Contains(i.Id))
                    .ToDictionaryAsync(i => i.Id, ct);
            }

            // Gathers the units used by the recipe rows, the ingredients' base units and the
            // substitutes' base units into one distinct id list.
            var uomIdsToLoad = recipes.Select(r => r.UomId)
                .Union(recipes.Select(r => r.InventoryItem.BaseUomId))
                .Union(substituteById.Values.Select(v => v.BaseUomId))
                .Distinct()
                .ToList();

            uomById = await _db.UnitsOfMeasurement.AsNoTracking()
                .Where(u => u.TenantId == ticketInfo.TenantId && uomIdsToLoad.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, ct);
        }

        // Starts as the sale quantity; a serial sale overrides it to 1, and this value is what the
        // line, availability and events use.
        var deductionQuantity = quantity;
        var serialNumber = request.SerialNumber;

        if (!string.IsNullOrWhiteSpace(request.SerialNumber))
        {
            List<Guid> serialItemIds;

            // A product linked directly to an inventory item checks only that item; otherwise the
            // serial-tracked ingredients of its recipe are the candidates.
            if (product.InventoryItemId.HasValue)
            {
                var serialProbe = await _db.InventoryItems.AsNoTracking()
                    .Where(i => i.Id == product.InventoryItemId.Value)
                    .Select(i => new { i.Id, i.TrackingMode })
                    .FirstOrDefaultAsync(ct);

                if (serialProbe is null)
                    throw new DomainException("NO_INVENTORY_LINK", "Product does not have a linked inventory item for serial tracking.");

                serialItemIds = serialProbe.TrackingMode == "Serial"
                    ? [serialProbe.Id]
                    : [];
            }
            else
            {
                var recipeSerialItemIds = await _db.ProductRecipes.AsNoTracking()
                    .Where(r => r.ProductId == request.ProductId && r.InventoryItem != null)
                    .Select(r => new { r.InventoryItemId, TrackingMode = r.InventoryItem!.TrackingMode })
                    .ToListAsync(ct);

                if (recipeSerialItemIds.Count == 0)
                    throw new DomainException("NO_INVENTORY_LINK", "Product does not have a linked inventory item for serial tracking.");

                // Keeps only serial-tracked ingredients, deduplicated and ordered so the candidate
                // query below has a stable item order.
                serialItemIds = recipeSerialItemIds
                    .Where(r => r.TrackingMode == "Serial")
                    .Select(r => r.InventoryItemId)
                    .Distinct()
                    .OrderBy(id => id)
                    .ToList();
            }

            if (serialItemIds.Count == 0)
                throw new DomainException("NOT_SERIAL_TRACKED", "Product's inventory item is not serial-tracked.");

            // With no selling store the candidate list is empty and the sale fails as
            // SERIAL_NOT_AVAILABLE.
            var sellingStoreId = await StoreDirectory.SellingStoreIdAsync(_db, ticketInfo.TenantId, ticketInfo.BranchId, ct);
            var typed = request.SerialNumber.Trim();

            // Available serials of those items in the selling store, matched against the trimmed
            // text by SerialLookup.Matching, ordered by item then serial and capped at 20.
            var candidates = sellingStoreId.HasValue
                ? await SerialLookup.Matching(_db.SerialNumbers.AsNoTracking()
                        .Where(s => serialItemIds.Contains(s.InventoryItemId) && s.StoreId == sellingStoreId.Value && s.Status == "Available"), typed)
                    .OrderBy(s => s.InventoryItemId)
                    .ThenBy(s => s.SerialNumber)
                    .Take(20)
                    .ToListAsync(ct)
                : [];

            // An exact spelling wins over any case-insensitive match.
            var serial = candidates.FirstOrDefault(s => s.SerialNumber == typed);

            if (serial is null)
            {
                var loose = candidates.Select(c => c.SerialNumber).Distinct().ToList();

                // Without an exact match, two or more distinct spellings are ambiguous: typing
                // "ab1" with "AB1" and "Ab1" available throws and lists both, while only "AB1"
                // available sells as "AB1".
                if (loose.Count > 1)
                    throw new DomainException(
                        "SERIAL_CASE_AMBIGUOUS",
                        $"More than one available serial matches '{typed}' when letter case is ignored; pick one from the list.")
                    {
                        Details = new { typed, candidates = loose }
                    };
            }

            serial ??= candidates.FirstOrDefault();

            // A case-loose match sells under its on-file spelling.
            if (serial is not null)
                serialNumber = serial.SerialNumber;

            if (serial is null)
                throw new DomainException(
                    "SERIAL_NOT_AVAILABLE",
                    $"Serial number '{request.SerialNumber}' is not available in the selling store.")
                {
                    Details = new { serial = request.SerialNumber }
                };

            // A serial counts as taken when any line that is not voided or cancelled holds it on a
            // ticket that is neither closed nor voided. The on-file spelling is compared.
            var serialInUse = await _db.OrderLines.AsNoTracking()
                .Join(_db.Tickets.AsNoTracking(), ol => ol.TicketId, t => t.Id, (ol, t) => new { ol, t })
                .AnyAsync(x => x.ol.SerialNumber == serialNumber
                    && x.ol.State != "Voided" && x.ol.State != "Cancelled"
                    && x.t.State != "Closed" && x.t.State != "Voided", ct);

            if (serialInUse)
                throw new DomainException(
                    "SERIAL_ALREADY_IN_USE",
                    $"Serial number '{request.SerialNumber}' is already assigned to an open ticket.")
                {
                    Details = new { serial = request.SerialNumber }
                };

            // A serial identifies one physical unit, so exactly one is sold whatever quantity was
            // requested.
            deductionQuantity = 1;
        }

        var modifierTotal = modifiers.Sum(m => m.Price);
        var hasModifiers       = modifiers.Count > 0;
        var hasSerial          = !string.IsNullOrWhiteSpace(serialNumber);
        var hasRecipeCustom    = request.RecipeCustomizations is { Count: > 0 };
        var hasVariant         = variant is not null;
        var isMeasured         = SaleUnits.IsMeasured(product.UnitCode);
        // Whether availability would count this product; used below so a merge only joins a line
        // with the same counted status.
        var counted = await _availability.WouldCountAsync(product.Id, ticketInfo.BranchId, product.UnitCode, ct);

        // Trimmed note or null; a merge requires the existing line's Notes to equal this value.
        var addNote = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim();

        // Only plain sales merge: no modifiers, serial, customizations, variant or measured unit.
        // The match must be New, unsent, untimed and without modifiers or customizations, with the
        // same price, unit, price list and note, and have DailyDrawn set exactly when counted is
        // true. The query is tracked so the merge is saved.
        var existingLine = (hasModifiers || hasSerial || hasRecipeCustom || hasVariant || isMeasured) ? null
            : await _db.OrderLines.FirstOrDefaultAsync(ol =>
                ol.TicketId == request.TicketId && ol.ProductId == request.ProductId &&
                ol.State == WellKnownStates.OrderLine.New && ol.SentAt == null &&
                ol.UnitPrice == effectiveUnitPrice &&
                ol.ModifierTotal == 0 && !ol.Modifiers.Any() && !ol.RecipeCustomizations.Any() &&
                ol.SerialNumber == null && ol.TimerId == null && ol.UnitCode == product.UnitCode &&
                ol.PriceListId == catalog.Prices.PriceListId &&
                ol.Notes == addNote &&
                (ol.DailyDrawn != null) == counted, ct);

        OrderLine? addedLine = null;
        Guid orderLineId;

        if (existingLine is not null)
        {
            // Adds this sale's quantity to the tracked existing line; the transaction below
            // refreshes and re-checks that line before saving.
            existingLine.MergeQuantity(deductionQuantity);
            orderLineId = existingLine.Id;
        }
        else
        {
            // The positive-quantity rule is enforced only when creating a line; a merge skips it.
            if (deductionQuantity <= 0)
                throw new DomainException("INVALID_QUANTITY", "Quantity must be greater than zero for new order lines.");

            // modifierTotal is fixed here from the resolved modifier prices; the modifiers
            // themselves are attached further down.
            var orderLine = new OrderLine(
                ticketInfo.TenantId,
                ticketInfo.Id,
                request.ProductId,
                nameAr,
                nameEn,
                effectiveUnitPrice,
                product.Currency,
                deductionQuantity,
                modifierTotal,
                product.UnitCode,
                catalog.Prices.PriceListId);

            if (hasSerial)
                orderLine.SetSerialNumber(serialNumber);

            if (!string.IsNullOrWhiteSpace(request.Notes))
                orderLine.SetNotes(request.Notes);

            orderLineId = orderLine.Id;
            _db.OrderLines.Add(orderLine);

            if (hasModifiers)
            {
                foreach (var m in modifiers)
                    orderLine.AddModifier(m.Id, m.NameAr, m.NameEn, m.Price);
            }

            if (hasRecipeCustom)
            {
                foreach (var custom in request.RecipeCustomizations!)
                {
                    // Each customization must name a recipe row of this product, otherwise the
                    // whole add fails.
                    var recipe = recipes.FirstOrDefault(r => r.Id == custom.ProductRecipeId)
                        ?? throw new DomainException(
                            "RECIPE_INGREDIENT_NOT_FOUND",
                            $"Recipe ingredient {custom.ProductRecipeId} is not part of this product's recipe.");

                    Guid? substituteItemId = null;
                    string? substituteNameAr = null;
                    string? substituteNameEn = null;
                    decimal priceAdj;

                    if (custom.Action == RecipeCustomizationAction.Remove)
                    {
                        // A null RemovalPriceAdjustment means the ingredient cannot be removed;
                        // any value, including zero, is the price change for removing it.
                        priceAdj = recipe.RemovalPriceAdjustment
                            ?? throw new DomainException(
                                "REMOVAL_NOT_ALLOWED",
                                $"Ingredient {recipe.InventoryItem.NameEn} cannot be removed.")
                            {
                                Details = new { nameAr = recipe.InventoryItem.NameAr, nameEn = recipe.InventoryItem.NameEn }
                            };
                    }
                    else
                    {
                        if (custom.SubstituteInventoryItemId is null)
                            throw new DomainException("INVALID_RECIPE_CUSTOMIZATION_PAYLOAD", "Substitute action requires SubstituteInventoryItemId.");

                        // Only substitutes listed for this exact ingredient are accepted; an
                        // unknown recipe id yields an empty list and therefore
                        // SUBSTITUTE_NOT_ALLOWED.
                        var allowed = (substitutesByRecipe.GetValueOrDefault(recipe.Id) ?? [])
                            .FirstOrDefault(o => o.SubstituteInventoryItemId == custom.SubstituteInventoryItemId.Value);

                        if (allowed is null)
                            throw new DomainException(
                                "SUBSTITUTE_NOT_ALLOWED",
                                $"Substitute is not in the allowed list for ingredient {recipe.InventoryItem.NameEn}.")
                            {
                                Details = new { nameAr = recipe.InventoryItem.NameAr, nameEn = recipe.InventoryItem.NameEn }
                            };

                        if (!substituteById.TryGetValue(custom.SubstituteInventoryItemId.Value, out var substitute))
                            throw new DomainException("SUBSTITUTE_NOT_FOUND", "Substitute inventory item could not be loaded.");

                        // The customization records the original recipe quantity and unit, so the
                        // substitute must share the ingredient's base unit.
                        if (substitute.BaseUomId != recipe.InventoryItem.BaseUomId)
                            throw new DomainException(
                                "SUBSTITUTE_UOM_INCOMPATIBLE",
                                "Substitute base unit does not match the original ingredient's base unit.");

                        priceAdj = allowed.PriceAdjustment;
                        substituteItemId = substitute.Id;
                        substituteNameAr = substitute.NameAr;
                        substituteNameEn = substitute.NameEn;
                    }

                    orderLine.AddRecipeCustomization(
                        recipe.Id,
                        recipe.InventoryItemId,
                        recipe.InventoryItem.NameAr,
                        recipe.InventoryItem.NameEn,
                        recipe.Quantity,
                        recipe.UomId,
                        custom.Action,
                        substituteItemId,
                        substituteNameAr,
                        substituteNameEn,
                        priceAdj);
                }
            }

            addedLine = orderLine;
        }

        // A New ticket becomes Open on its first line; any other state is kept unless the paid
        // check below reopens it.
        var newState = ticketInfo.State == "New" ? WellKnownStates.Ticket.Open : ticketInfo.State;
        // Cleared before the transaction so an outcome left from an earlier run is not consumed
        // after commit when no balance remains.
        _follow.PendingOutcome = null;

        decimal newSubtotal;
        AutoTaxService.TaxResult taxResult;

        // Availability moves, the line save, the subtotal, taxes and the ticket row commit
        // together; any throw before CommitAsync disposes the transaction uncommitted.
        await using (var tx = await _db.Database.BeginTransactionAsync(ct))
        {
            _tillWriteKeys.Claim(request.TicketId);

            if (existingLine is not null)
            {
                // Refreshes the merge target inside the transaction, then rejects the merge with a
                // conflict if the line was sent, changed state or got a different note in the
                // meantime.
                await _availability.RefreshLineAsync(existingLine, ticketInfo.BranchId, ct, true);

                if (existingLine.State != WellKnownStates.OrderLine.New || existingLine.SentAt is not null || existingLine.Notes != addNote)
                    throw new ConflictException(
                        "CONCURRENCY_CONFLICT",
                        "The line changed on another till; try again.");

                existingLine.MergeQuantity(deductionQuantity);

                // The target drawn amount is the line's previous draw plus this sale: DailyDrawn 3
                // and 2 more gives 5; a null draw counts as 0.
                await _availability.MoveAsync(
                    existingLine, ticketInfo.BranchId, (existingLine.DailyDrawn ?? 0) + deductionQuantity,
                    isNew: false, pending: pending, ct);
            }
            else
            {
                await _availability.MoveAsync(addedLine!, ticketInfo.BranchId, deductionQuantity, isNew: true, pending: pending, ct);
            }

            // Saving first puts the new or merged line in the database before the subtotal is
            // recalculated for the ticket.
            await _db.SaveChangesAsync(ct);

            newSubtotal = await TicketOperations.RecalculateActiveSubtotalUnderLockAsync(_db, ticketInfo, ct);

            taxResult = await _autoTaxService.ApplyAutoTaxesAsync(
                request.TicketId, ticketInfo.TenantId, newSubtotal, ticketInfo.TotalPaid, ticketInfo.Currency, ct);

            // A paid ticket reopens once the new total exceeds what was paid.
            if (ticketInfo.State == "Paid" &&
                taxResult.GrandTotal - ticketInfo.TotalPaid > 0.01m)
            {
                newState = WellKnownStates.Ticket.Open;
            }

            // Optimistic update: it matches only while the ticket's State and TotalPaid equal the
            // snapshot read earlier. RemainingBalance is stored clamped at zero, so overpayment
            // never shows as a negative balance.
            var aggregate = await _db.Tickets
                .Where(t => t.Id == request.TicketId && t.State == ticketInfo.State && t.TotalPaid == ticketInfo.TotalPaid)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(t => t.Subtotal, newSubtotal)
                    .SetProperty(t => t.TotalTax, taxResult.TotalTax)
                    .SetProperty(t => t.TotalDiscount, taxResult.TotalDiscount)
                    .SetProperty(t => t.GrandTotal, taxResult.GrandTotal)
                    .SetProperty(t => t.RemainingBalance, Math.Max(0, taxResult.RemainingBalance))
                    .SetProperty(t => t.State, newState),
                    ct);

            // Zero rows means another terminal changed the ticket; throwing here leaves the
            // transaction uncommitted.
            if (aggregate == 0)
                throw new DomainException("CONCURRENCY_CONFLICT", "This ticket changed on another terminal. Reload it and try again.");

            // A status follow-up is prepared only when more than one cent is still owed; Handle
            // runs it after commit.
            if (taxResult.RemainingBalance > 0.01m)
                _follow.PendingOutcome = await _follow.ForBalanceRaisedAsync(request.TicketId, ct);

            await tx.CommitAsync(ct);
        }

        // Returns deductionQuantity, so Handle logs and publishes the quantity actually drawn
        // rather than the requested one.
        return new Added(ticketInfo, newState, newSubtotal, taxResult, orderLineId, deductionQuantity);
    }

    private sealed record Added(
        Ticket TicketInfo, string NewState, decimal NewSubtotal,
        AutoTaxService.TaxResult Tax, Guid OrderLineId, decimal EffectiveQuantity);
}
