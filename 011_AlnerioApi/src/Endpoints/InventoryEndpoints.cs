/*
 * Exposes the inventory HTTP API as minimal-API routes in one authorized group. Each route turns
 * its route, query-string and body values into a command or query, sends it through ISender, and
 * wraps the handler's result in ApiResponse. Missing paging and flag values get defaults here
 * before sending. Only a few routes check required ids themselves. The three create routes answer
 * 201 with a Location built from the returned Id, the item-card export answers with a CSV file,
 * UOM delete answers 204, and the rest answer 200.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.Commands;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Application.Inventory.ItemCard;
using Alnerio.Application.Inventory.Queries;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Inventory.Transfers;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Alnerio.Api.Endpoints;

public static class InventoryEndpoints
{
    /// <summary>
    /// Startup calls this as app.MapInventoryEndpoints(). Every route below inherits the group's
    /// "/api/inventory" prefix, the "Inventory" tag and the authorization requirement.
    /// </summary>
    public static void MapInventoryEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group applies to every endpoint mapped on it, so a request
        // without authorization is rejected before any lambda below runs.
        var inventory = app.MapGroup("/api/inventory").WithTags("Inventory")
            .RequireAuthorization();

        inventory.MapPost("/items", async (
            CreateInventoryItemCommand command,
            ISender sender) =>
        {
            var result = await sender.Send(command);
            // The Location header points at the GET-by-id route below, for example
            // "/api/inventory/items/<new id>", and the body still carries the full created DTO.
            return Results.Created($"/api/inventory/items/{result.Id}", ApiResponse<InventoryItemDto>.Ok(result));
        }).WithName("CreateInventoryItem");

        inventory.MapGet("/items", async (
            int? page,
            int? pageSize,
            string? search,
            Guid? categoryId,
            bool? activeOnly,
            Guid? baseUomId,
            Guid[]? ids,
            ISender sender) =>
        {
            // Missing values default to page 1, pageSize 20 and activeOnly false. A request such
            // as ?ids=a&ids=b binds both values into the ids array, and ids stays null when the
            // key is absent.
            var result = await sender.Send(new ListInventoryItemsQuery(
                page ?? 1, pageSize ?? 20, search, categoryId, activeOnly ?? false, baseUomId, ids));
            return Results.Ok(ApiResponse<PagedResult<InventoryItemDto>>.Ok(result));
        }).WithName("ListInventoryItems");

        // The :guid constraint means a segment that is not a GUID does not match this route at
        // all, so no handler is reached.
        inventory.MapGet("/items/{id:guid}", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new GetInventoryItemQuery(id));
            return Results.Ok(ApiResponse<InventoryItemDto>.Ok(result));
        }).WithName("GetInventoryItem");

        inventory.MapGet("/items/{id:guid}/card", async (
            Guid id,
            Guid? branchId,
            Guid? storeId,
            DateOnly? from,
            DateOnly? to,
            int? page,
            bool? all,
            ISender sender) =>
        {
            // storeId goes last here even though it sits third in the lambda's parameters. Keep
            // this argument order in step with the query's constructor when editing. Missing page
            // and all become 1 and false.
            var result = await sender.Send(new GetItemCardQuery(id, branchId, from, to, page ?? 1, all ?? false, storeId));
            return Results.Ok(ApiResponse<ItemCardDto>.Ok(result));
        }).WithName("GetItemCard");

        // Last receive price — per-uom, branch, store scoped.
        inventory.MapGet("/items/{id:guid}/last-receive-cost", async (
            Guid id,
            Guid uomId,
            Guid branchId,
            Guid? storeId,
            ISender sender) =>
        {
            // uomId and branchId are non-nullable, so the framework answers 400 when either is
            // absent from the query string. Only storeId may be left out.
            var result = await sender.Send(new GetLastReceiveCostQuery(id, uomId, branchId, storeId));
            return Results.Ok(ApiResponse<LastReceiveCostDto>.Ok(result));
        }).WithName("GetLastReceiveCost");

        inventory.MapGet("/items/{id:guid}/card/export", async (
            Guid id,
            Guid? branchId,
            Guid? storeId,
            DateOnly? from,
            DateOnly? to,
            ISender sender) =>
        {
            // Unlike the card endpoint, the export takes no page or all flag and passes only the
            // id, branch, date range and store. storeId is again passed last.
            var file = await sender.Send(new ExportItemCardQuery(id, branchId, from, to, storeId));
            // Passing a file name makes the response a download with that name rather than inline
            // content.
            return Results.File(file.CsvBytes, "text/csv", file.FileName);
        }).WithName("ExportItemCard");

        inventory.MapPut("/items/{id:guid}", async (
            Guid id,
            UpdateInventoryItemRequest request,
            ISender sender) =>
        {
            // The id comes from the route, not the body, and the request's fields are copied one
            // by one. A new field on UpdateInventoryItemRequest has no effect until it is added to
            // this call.
            var result = await sender.Send(new UpdateInventoryItemCommand(
                id, request.NameAr, request.NameEn, request.Description, request.CategoryId, request.Barcode,
                request.CostingMethod, request.WarrantyPeriodMonths));
            return Results.Ok(ApiResponse<InventoryItemDto>.Ok(result));
        }).WithName("UpdateInventoryItem");

        inventory.MapPost("/items/{id:guid}/deactivate", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeactivateInventoryItemCommand(id));
            // Deactivation returns only a message in the ApiResponse, not the updated item.
            return Results.Ok(ApiResponse.Ok("Inventory item deactivated successfully."));
        }).WithName("DeactivateInventoryItem");

        // Branch-scoped (optionally store-scoped) list of available serials;
        // purchaseInvoiceId narrows the list to one invoice.
        inventory.MapGet("/serials/available", async (
            Guid? inventoryItemId,
            Guid? branchId,
            Guid? storeId,
            Guid? purchaseInvoiceId,
            ISender sender) =>
        {
            // Both ids are declared nullable so a missing value reaches this check. The caller
            // then gets an ApiResponse-shaped VALIDATION_ERROR instead of the framework's own 400.
            if (inventoryItemId is null || branchId is null)
                return Results.BadRequest(ApiResponse.Fail("VALIDATION_ERROR",
                    "inventoryItemId and branchId are required."));
            // After the null check above, .Value cannot throw. storeId and purchaseInvoiceId stay
            // optional and are passed through as null when absent.
            var result = await sender.Send(new ListAvailableSerialsQuery(
                inventoryItemId.Value, branchId.Value, storeId, purchaseInvoiceId));
            return Results.Ok(ApiResponse<List<AvailableSerialDto>>.Ok(result));
        }).WithName("ListAvailableSerials");

        // Count only — one integer instead of the full list.
        inventory.MapGet("/serials/available/count", async (
            Guid? inventoryItemId,
            Guid? branchId,
            Guid? storeId,
            ISender sender) =>
        {
            // This route repeats the same required-id rule as the list route above.
            if (inventoryItemId is null || branchId is null)
                return Results.BadRequest(ApiResponse.Fail("VALIDATION_ERROR",
                    "inventoryItemId and branchId are required."));
            // Unlike the list route, the count takes no purchaseInvoiceId, so it cannot be
            // narrowed to one invoice.
            var count = await sender.Send(new CountAvailableSerialsQuery(
                inventoryItemId.Value, branchId.Value, storeId));
            return Results.Ok(ApiResponse<int>.Ok(count));
        }).WithName("CountAvailableSerials");

        // Barcode scan resolution.
        inventory.MapGet("/barcode-lookup", async (string barcode, ISender sender) =>
        {
            // A null result from the query means nothing matched. The reply is 404 with code
            // BARCODE_NOT_FOUND, and the scanned barcode is echoed in the message.
            var result = await sender.Send(new BarcodeLookupQuery(barcode));
            return result is null
                ? Results.NotFound(ApiResponse.Fail("BARCODE_NOT_FOUND", $"No product or item found for barcode '{barcode}'."))
                : Results.Ok(ApiResponse<BarcodeLookupResultDto>.Ok(result));
        }).WithName("BarcodeLookup");

        inventory.MapGet("/stock-levels", async (
            int? page,
            int? pageSize,
            Guid? branchId,
            bool? lowStockOnly,
            string? search,
            Guid? storeId,
            Guid? inventoryItemId,
            bool? activeStoresOnly,
            ISender sender) =>
        {
            // lowStockOnly is passed through as nullable, while activeStoresOnly is defaulted to
            // false. A missing lowStockOnly therefore reaches the query as null, not false.
            var result = await sender.Send(new GetStockLevelsQuery(
                page ?? 1, pageSize ?? 20, branchId, lowStockOnly, search, storeId, inventoryItemId,
                activeStoresOnly ?? false));
            return Results.Ok(ApiResponse<PagedResult<StockLevelDto>>.Ok(result));
        }).WithName("GetStockLevels");

        inventory.MapGet("/stock-levels/summary", async (
            Guid? branchId,
            Guid? storeId,
            ISender sender) =>
        {
            // Both filters are optional, so a request with neither sends nulls for branch and
            // store.
            var result = await sender.Send(new GetStockLevelSummaryQuery(branchId, storeId));
            return Results.Ok(ApiResponse<StockLevelSummaryDto>.Ok(result));
        }).WithName("GetStockLevelSummary");

        inventory.MapPut("/stock-levels", async (
            SetStockLevelsCommand command,
            ISender sender) =>
        {
            // The command is bound straight from the JSON body. The reply is 200 with a null data
            // payload rather than 204.
            await sender.Send(command);
            return Results.Ok(ApiResponse<object?>.Ok(null));
        }).WithName("SetStockLevels");

        inventory.MapPost("/items/{id:guid}/receive", async (
            Guid id,
            ReceiveStockRequest request,
            ISender sender) =>
        {
            // The item id comes from the route and everything else comes from the body. storeId is
            // the last argument, after SerialNumbers.
            var result = await sender.Send(new ReceiveStockCommand(
                id, request.BranchId, request.Quantity, request.UomId,
                request.CostPerUnit, request.BatchNumber, request.ExpiryDate, request.Reference, request.SerialNumbers,
                request.StoreId));
            return Results.Ok(ApiResponse<StockMovementDto>.Ok(result));
        }).WithName("ReceiveStock");

        inventory.MapPost("/opening-stock", async (
            SetOpeningStockCommand command,
            ISender sender) =>
        {
            // This route answers 200 with an import result, not 201, because it returns no single
            // created resource.
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<ImportResultDto>.Ok(result));
        }).WithName("SetOpeningStock");

        inventory.MapGet("/items/{itemId:guid}/serials", async (
            Guid itemId,
            Guid? branchId,
            string? status,
            Guid? storeId,
            ISender sender) =>
        {
            // Only branchId is checked here. status is passed through as the raw query string, and
            // storeId stays optional.
            if (branchId is null)
                return Results.BadRequest(ApiResponse.Fail("VALIDATION_ERROR", "branchId is required."));
            var result = await sender.Send(new ListSerialsQuery(itemId, branchId.Value, status, storeId));
            return Results.Ok(ApiResponse<List<SerialNumberDto>>.Ok(result));
        }).WithName("ListSerials");

        inventory.MapPost("/items/{id:guid}/adjust", async (
            Guid id, AdjustStockRequest request, ISender sender) =>
        {
            // This call follows the same route-id-plus-body mapping as receive, with a Reason in
            // place of the cost, batch and expiry fields.
            var result = await sender.Send(new AdjustStockCommand(
                id, request.BranchId, request.Quantity, request.UomId, request.Reason, request.SerialNumbers,
                request.StoreId));
            return Results.Ok(ApiResponse<StockMovementDto>.Ok(result));
        }).WithName("AdjustStock");

        inventory.MapPost("/items/{id:guid}/waste", async (
            Guid id, RecordWasteRequest request, ISender sender) =>
        {
            // Waste carries both a free-text Reason and a ReasonCode, and storeId is again last.
            var result = await sender.Send(new RecordWasteCommand(
                id, request.BranchId, request.Quantity, request.UomId, request.Reason,
                request.ReasonCode, request.SerialNumbers,
                request.StoreId));
            return Results.Ok(ApiResponse<StockMovementDto>.Ok(result));
        }).WithName("RecordWaste");

        // Stocktake / Reconciliation
        inventory.MapPost("/reconcile", async (
            ReconcileStockRequest? request,
            ISender sender) =>
        {
            // The request body is nullable, so a POST with no body is accepted and sends null for
            // both branch and store.
            var result = await sender.Send(new ReconcileStockCommand(request?.BranchId, request?.StoreId));
            return Results.Ok(ApiResponse<List<StockDiscrepancyDto>>.Ok(result));
        }).WithName("ReconcileStock");

        inventory.MapPost("/reconcile/apply", async (
            ApplyReconciliationRequest request,
            ISender sender) =>
        {
            // A null Adjustments list becomes an empty list. Each body line maps one-to-one onto a
            // ReconciliationAdjustment, keeping its own StoreId alongside the request-level
            // StoreId passed last.
            var movements = await sender.Send(new ApplyReconciliationCommand(
                request.BranchId,
                (request.Adjustments ?? []).Select(a => new ReconciliationAdjustment(
                    a.InventoryItemId, a.PhysicalCount, a.SerialNumbers, a.StoreId)).ToList(),
                request.StoreId));
            return Results.Ok(ApiResponse<List<StockMovementDto>>.Ok(movements));
        }).WithName("ApplyReconciliation");

        // ── Store-to-store transfers ──────────────────────────

        inventory.MapPost("/transfers", async (
            PostStockTransferCommand command,
            ISender sender) =>
        {
            var result = await sender.Send(command);
            // The Location follows the pattern "/api/inventory/transfers/<id>", which matches the
            // GET-by-id route below.
            return Results.Created($"/api/inventory/transfers/{result.Id}", ApiResponse<StockTransferDto>.Ok(result));
        }).WithName("PostStockTransfer");

        inventory.MapGet("/transfers", async (
            DateOnly? from,
            DateOnly? to,
            Guid? storeId,
            Guid? inventoryItemId,
            int? page,
            int? pageSize,
            ISender sender) =>
        {
            // Transfers default to pageSize 50, unlike the other list routes here, which default
            // to 20.
            var result = await sender.Send(new ListStockTransfersQuery(
                from, to, storeId, inventoryItemId, page ?? 1, pageSize ?? 50));
            return Results.Ok(ApiResponse<PagedResult<StockTransferSummaryDto>>.Ok(result));
        }).WithName("ListStockTransfers");

        inventory.MapGet("/transfers/{id:guid}", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new GetStockTransferQuery(id));
            return Results.Ok(ApiResponse<StockTransferDto>.Ok(result));
        }).WithName("GetStockTransfer");

        inventory.MapGet("/movements", async (
            int? page,
            int? pageSize,
            Guid? itemId,
            Guid? branchId,
            string? type,
            DateOnly? fromDate,
            DateOnly? toDate,
            Guid? storeId,
            ISender sender) =>
        {
            var result = await sender.Send(new ListStockMovementsQuery(
                page ?? 1, pageSize ?? 20, itemId, branchId, type, fromDate, toDate, storeId));
            return Results.Ok(ApiResponse<PagedResult<StockMovementDto>>.Ok(result));
        }).WithName("ListStockMovements");

        inventory.MapGet("/batches", async (
            int? page,
            int? pageSize,
            Guid? branchId,
            Guid? itemId,
            DateOnly? expiringBefore,
            bool? activeOnly,
            Guid? storeId,
            bool? usableOnly,
            ISender sender) =>
        {
            // activeOnly defaults to true here, unlike the item list where it defaults to false.
            // usableOnly defaults to false.
            var result = await sender.Send(new ListBatchStocksQuery(
                page ?? 1, pageSize ?? 20, branchId, itemId, expiringBefore, activeOnly ?? true, storeId,
                usableOnly ?? false));
            return Results.Ok(ApiResponse<PagedResult<BatchStockDetailDto>>.Ok(result));
        }).WithName("ListBatchStocks");

        // UOM Management
        inventory.MapPost("/uoms", async (
            CreateUomCommand command,
            ISender sender) =>
        {
            var result = await sender.Send(command);
            // The reply is 201 with a Location of "/api/inventory/uoms/<id>", although no
            // GET-by-id route for UOMs is mapped in this group.
            return Results.Created($"/api/inventory/uoms/{result.Id}", ApiResponse<UomDto>.Ok(result));
        }).WithName("CreateUom");

        inventory.MapGet("/uoms", async (ISender sender) =>
        {
            // UOMs are listed without paging or filters.
            var result = await sender.Send(new ListUomsQuery());
            return Results.Ok(ApiResponse<List<UomDto>>.Ok(result));
        }).WithName("ListUoms");

        inventory.MapPut("/uoms/{id:guid}", async (
            Guid id, UpdateUomRequest request, ISender sender) =>
        {
            // The id comes from the route, and the body supplies the name fields, conversion
            // factor and group name.
            var result = await sender.Send(new UpdateUomCommand(
                id, request.Name, request.NameAr, request.ConversionFactor, request.GroupName));
            return Results.Ok(ApiResponse<UomDto>.Ok(result));
        }).WithName("UpdateUom");

        inventory.MapDelete("/uoms/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeleteUomCommand(id));
            // Deletion answers 204 with no body, the only route here that skips the ApiResponse
            // wrapper.
            return Results.NoContent();
        }).WithName("DeleteUom");

        // ── Product recipe (BOM) ────────────────────
        inventory.MapPut("/products/{productId:guid}/recipe", async (
            Guid productId, SetProductRecipeRequest request, ISender sender) =>
        {
            // request.Lines is passed through unchanged, and the reply carries the recipe lines
            // the handler returns.
            var result = await sender.Send(new SetProductRecipeCommand(productId, request.Lines));
            return Results.Ok(ApiResponse<List<RecipeLineDto>>.Ok(result));
        }).WithName("SetProductRecipe");

        inventory.MapGet("/products/{productId:guid}/recipe", async (Guid productId, ISender sender) =>
        {
            var result = await sender.Send(new GetProductRecipeQuery(productId));
            return Results.Ok(ApiResponse<List<RecipeLineDto>>.Ok(result));
        }).WithName("GetProductRecipe");

        // productId and storeId are both optional, so a bare request sends nulls for both to
        // RecipeCostQuery.
        inventory.MapGet("/recipe-costs", async (Guid? productId, Guid? storeId, ISender sender) =>
        {
            var result = await sender.Send(new RecipeCostQuery(productId, storeId));
            return Results.Ok(ApiResponse<List<RecipeCostDto>>.Ok(result));
        }).WithName("GetRecipeCosts");
    }
}
