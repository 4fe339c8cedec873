/*
 * Registers the catalog HTTP API as ASP.NET Core minimal-API routes under /api/catalog. The routes
 * cover products and their images, modifiers, variants and recipe substitutes, plus categories,
 * calculation types, branches, scale barcode rules, price lists, menus and stores. Each handler
 * follows the same path: it binds route values, query-string values and a JSON body, builds or
 * forwards a command or query object, awaits ISender.Send, and answers with 201 or 200 wrapping
 * the result in ApiResponse.Ok, or with 204 No Content. No state is kept here, and ISender is
 * resolved from dependency injection per request. MapCatalogEndpoints must run once at startup,
 * before the app serves requests, for any of these routes to exist.
 */
using Alnerio.Application.Catalog.Commands;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Catalog.Queries;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Identity.Commands;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Queries;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace Alnerio.Api.Endpoints;

/// <summary>
/// Static holder for the single extension method; it has no fields, so it can be called from any
/// startup code that holds an IEndpointRouteBuilder.
/// </summary>
public static class CatalogEndpoints
{
    /// <summary>
    /// Extension on IEndpointRouteBuilder, so startup calls it as app.MapCatalogEndpoints().
    /// Calling it twice would register every route a second time, and requests would then hit
    /// ambiguous matches.
    /// </summary>
    public static void MapCatalogEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits the /api/catalog prefix, the Catalog tag shown in OpenAPI
        // output, and RequireAuthorization, so unauthenticated requests are refused before any
        // handler runs. A route added to group needs no extra auth call, while one mapped on app
        // directly would get none of this.
        var group = app.MapGroup("/api/catalog").WithTags("Catalog").RequireAuthorization();

        // page, pageSize, categoryId and search are optional query-string values, and ISender
        // comes from dependency injection. A value that fails to parse, such as page=abc or
        // categoryId=xyz, makes binding fail with 400 before the handler body runs.
        group.MapGet("/products", async (int? page, int? pageSize, Guid? categoryId, string? search, ISender sender) =>
        {
            // Missing paging values fall back to page 1 and 20 items, so GET /products?search=tea
            // becomes ListProductsQuery(1, 20, null, "tea"). No range check is applied here, so
            // page=0 or pageSize=-5 reaches the query unchanged.
            var result = await sender.Send(new ListProductsQuery(page ?? 1, pageSize ?? 20, categoryId, search));
            return Results.Ok(ApiResponse<PagedResult<ProductDto>>.Ok(result));
        }).WithName("ListProducts");

        // Takes no parameters, unlike /products. The literal segment index cannot satisfy the guid
        // constraint on /products/{productId:guid}, so the two routes never compete for the same
        // URL.
        group.MapGet("/products/index", async (ISender sender) =>
        {
            var products = await sender.Send(new ListPosProductIndexQuery());
            return Results.Ok(ApiResponse<List<ProductDto>>.Ok(products));
        }).WithName("ListPosProductIndex");

        // The :guid constraint means a non-GUID segment such as /products/abc matches no route and
        // yields 404 rather than a binding error.
        group.MapGet("/products/{productId:guid}", async (Guid productId, ISender sender) =>
        {
            var product = await sender.Send(new GetProductQuery(productId));
            return Results.Ok(ApiResponse<ProductDto>.Ok(product));
        }).WithName("GetProduct");

        // The JSON body binds straight to CreateProductCommand and is forwarded as is, so the
        // command's public shape is this endpoint's request contract.
        group.MapPost("/products", async (CreateProductCommand command, ISender sender) =>
        {
            var product = await sender.Send(command);
            // Location is built from the Id on the returned DTO and points at the GetProduct route
            // above, e.g. /api/catalog/products/{new id}. The body carries the same DTO.
            return Results.Created($"/api/catalog/products/{product.Id}", ApiResponse<ProductDto>.Ok(product));
        }).WithName("CreateProduct");

        // As with create, the body is the command itself. The result type lives in the Inventory
        // commands namespace, so it is named in full on the next lines.
        group.MapPost("/products/import", async (BulkImportProductsCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            // Returns 200 with the import result and sets no Location header.
            return Results.Ok(ApiResponse<Alnerio.Application.Inventory.Commands.ImportResultDto>.Ok(result));
        }).WithName("BulkImportProducts");

        // The product id comes only from the route; UpdateProductRequest carries the editable
        // fields and is spread into the command below.
        group.MapPut("/products/{productId:guid}", async (Guid productId, UpdateProductRequest request, ISender sender) =>
        {
            // Arguments are positional, so their order must match UpdateProductCommand's parameter
            // order exactly. If two neighbours share a type, such as TimedBlockMinutes and
            // TimedMinimumMinutes, a swap still compiles and stores each value in the other field.
            // ExpectedRowVersion, ClearInventoryLink and ClearRecipe are forwarded untouched, and
            // a new request field does nothing until it is also added here.
            var product = await sender.Send(new UpdateProductCommand(
                productId, request.NameAr, request.NameEn, request.Price, request.Currency,
                request.CategoryId, request.Barcode, request.EtaItemCode, request.InventoryItemId,
                request.ClearInventoryLink, request.IsReturnable, request.TileColor, request.SoldBy,
                request.UnitCode, request.QuantityDecimals, request.InventoryUnitFactor,
                request.ScaleCode, request.TimedBlockMinutes, request.TimedMinimumMinutes, request.TimedGraceMinutes, request.StationEntityTypeId, request.ExpectedRowVersion,
                request.ClearRecipe
            ));
            return Results.Ok(ApiResponse<ProductDto>.Ok(product));
        }).WithName("UpdateProduct");

        // Narrow update that forwards only price, currency and the expected row version. It
        // answers with the same 200 product DTO as the full update.
        group.MapPatch("/products/{productId:guid}/price", async (Guid productId, UpdateProductPriceRequest request, ISender sender) =>
        {
            var product = await sender.Send(new UpdateProductPriceCommand(productId, request.Price, request.Currency, request.ExpectedRowVersion));
            return Results.Ok(ApiResponse<ProductDto>.Ok(product));
        }).WithName("UpdateProductPrice");

        group.MapGet("/products/{productId:guid}/activity", async (Guid productId, int? days, ISender sender) =>
        {
            // Without days in the query the window is 30, so /activity and /activity?days=30 send
            // identical queries.
            var activity = await sender.Send(new GetProductActivityQuery(productId, days ?? 30));
            return Results.Ok(ApiResponse<ProductActivityDto>.Ok(activity));
        }).WithName("GetProductActivity");

        group.MapGet("/products/{productId:guid}/open-tickets", async (Guid productId, ISender sender) =>
        {
            var tickets = await sender.Send(new GetProductOpenTicketsQuery(productId));
            return Results.Ok(ApiResponse<ProductOpenTicketsDto>.Ok(tickets));
        }).WithName("GetProductOpenTickets");

        group.MapGet("/products/{productId:guid}/pricing", async (Guid productId, ISender sender) =>
        {
            var pricing = await sender.Send(new Alnerio.Application.Catalog.Pricing.GetProductPricingQuery(productId));
            return Results.Ok(ApiResponse<Alnerio.Application.Catalog.Pricing.ProductPricingDto>.Ok(pricing));
        }).WithName("GetProductPricing");

        group.MapPost("/products/{productId:guid}/deactivate", async (Guid productId, DeactivateRequest request, ISender sender) =>
        {
            var product = await sender.Send(new DeactivateProductCommand(productId, request.Reason));
            return Results.Ok(ApiResponse<ProductDto>.Ok(product));
        }).WithName("DeactivateProduct");

        // The body parameter is declared nullable, so minimal APIs accept a request with no body
        // at all instead of rejecting it.
        group.MapPost("/products/{productId:guid}/reactivate", async (Guid productId, ReactivateProductRequest? request, ISender sender) =>
        {
            // With no body, request is null and the command gets RestoreDailyBranchIds null and
            // ClearScaleCode false. A body that omits clearScaleCode also ends up as false.
            var product = await sender.Send(new ReactivateProductCommand(productId, request?.RestoreDailyBranchIds, request?.ClearScaleCode ?? false));
            return Results.Ok(ApiResponse<ProductDto>.Ok(product));
        }).WithName("ReactivateProduct");

        // The three image routes share one path and differ only by verb: GET reads, PUT replaces
        // the image with request.ImageData, and DELETE removes it. PUT and DELETE both return an
        // image info DTO with 200 rather than 204.
        group.MapGet("/products/{productId:guid}/image", async (Guid productId, ISender sender) =>
        {
            var image = await sender.Send(new GetProductImageQuery(productId));
            return Results.Ok(ApiResponse<ProductImageDto>.Ok(image));
        }).WithName("GetProductImage");

        group.MapPut("/products/{productId:guid}/image", async (Guid productId, SetProductImageRequest request, ISender sender) =>
        {
            var info = await sender.Send(new Alnerio.Application.Catalog.Commands.SetProductImageCommand(productId, request.ImageData));
            return Results.Ok(ApiResponse<ProductImageInfoDto>.Ok(info));
        }).WithName("SetProductImage");

        group.MapDelete("/products/{productId:guid}/image", async (Guid productId, ISender sender) =>
        {
            var info = await sender.Send(new Alnerio.Application.Catalog.Commands.RemoveProductImageCommand(productId));
            return Results.Ok(ApiResponse<ProductImageInfoDto>.Ok(info));
        }).WithName("RemoveProductImage");

        // Modifier groups
        group.MapGet("/products/{productId:guid}/modifiers", async (Guid productId, ISender sender) =>
        {
            var groups = await sender.Send(new GetProductModifiersQuery(productId));
            return Results.Ok(ApiResponse<List<ModifierGroupDto>>.Ok(groups));
        }).WithName("GetProductModifiers");

        // From here on the handlers also take a CancellationToken. Minimal APIs bind it to the
        // request's abort token, and it is passed to Send so a client disconnect reaches the
        // dispatched work.
        group.MapPost("/products/{productId:guid}/modifier-groups", async (Guid productId, CreateModifierGroupBody body, ISender sender, CancellationToken ct) =>
        {
            // Create and update both bind CreateModifierGroupBody, so a field added to that body
            // appears on both routes and must be passed into both commands.
            var modifierGroup = await sender.Send(new Alnerio.Application.Catalog.Commands.CreateModifierGroupCommand(
                productId, body.NameAr, body.NameEn, body.IsRequired, body.AllowMultiple, body.MinSelections, body.MaxSelections, body.SortOrder), ct);
            // Location points at the product's modifier listing route, GET .../modifiers, which
            // returns all groups, rather than at the new group alone.
            return Results.Created($"/api/catalog/products/{productId}/modifiers", ApiResponse<ModifierGroupDto>.Ok(modifierGroup));
        }).WithName("CreateModifierGroup");

        // Both route ids are forwarded to the command. The response is 204 with no body, so a
        // client that needs the updated group re-reads GET .../modifiers.
        group.MapPut("/products/{productId:guid}/modifier-groups/{groupId:guid}", async (Guid productId, Guid groupId, CreateModifierGroupBody body, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new Alnerio.Application.Catalog.Commands.UpdateModifierGroupCommand(
                productId, groupId, body.NameAr, body.NameEn, body.IsRequired, body.AllowMultiple, body.MinSelections, body.MaxSelections, body.SortOrder), ct);
            return Results.NoContent();
        }).WithName("UpdateModifierGroup");

        group.MapDelete("/products/{productId:guid}/modifier-groups/{groupId:guid}", async (Guid productId, Guid groupId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new Alnerio.Application.Catalog.Commands.DeleteModifierGroupCommand(productId, groupId), ct);
            return Results.NoContent();
        }).WithName("DeleteModifierGroup");

        // Options are created under a group path, carrying productId, groupId and the body's
        // names, price adjustment and sort order. As with groups, Location points at the product's
        // modifier listing.
        group.MapPost("/products/{productId:guid}/modifier-groups/{groupId:guid}/modifiers", async (Guid productId, Guid groupId, ModifierOptionBody body, ISender sender, CancellationToken ct) =>
        {
            var mod = await sender.Send(new Alnerio.Application.Catalog.Commands.AddModifierOptionCommand(
                productId, groupId, body.NameAr, body.NameEn, body.PriceAdjustment, body.SortOrder), ct);
            return Results.Created($"/api/catalog/products/{productId}/modifiers", ApiResponse<ModifierDto>.Ok(mod));
        }).WithName("AddModifierOption");

        group.MapPut("/products/{productId:guid}/modifier-groups/{groupId:guid}/modifiers/{modifierId:guid}", async (Guid productId, Guid groupId, Guid modifierId, ModifierOptionBody body, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new Alnerio.Application.Catalog.Commands.UpdateModifierOptionCommand(
                productId, groupId, modifierId, body.NameAr, body.NameEn, body.PriceAdjustment, body.SortOrder), ct);
            return Results.NoContent();
        }).WithName("UpdateModifierOption");

        group.MapDelete("/products/{productId:guid}/modifier-groups/{groupId:guid}/modifiers/{modifierId:guid}", async (Guid productId, Guid groupId, Guid modifierId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new Alnerio.Application.Catalog.Commands.DeleteModifierOptionCommand(productId, groupId, modifierId), ct);
            return Results.NoContent();
        }).WithName("DeleteModifierOption");

        // Product variants (multiple selling units)
        group.MapGet("/products/{productId:guid}/variants", async (Guid productId, ISender sender) =>
        {
            var variants = await sender.Send(new GetProductVariantsQuery(productId));
            return Results.Ok(ApiResponse<List<ProductVariantDto>>.Ok(variants));
        }).WithName("GetProductVariants");

        // Variants follow the modifier pattern: create returns 201 with the new variant and a
        // Location at the variant list, while update and delete return 204.
        group.MapPost("/products/{productId:guid}/variants", async (Guid productId, ProductVariantBody body, ISender sender, CancellationToken ct) =>
        {
            var variant = await sender.Send(new Alnerio.Application.Catalog.Commands.CreateProductVariantCommand(
                productId, body.NameAr, body.NameEn, body.Price, body.Barcode, body.SortOrder), ct);
            return Results.Created($"/api/catalog/products/{productId}/variants", ApiResponse<ProductVariantDto>.Ok(variant));
        }).WithName("CreateProductVariant");

        group.MapPut("/products/{productId:guid}/variants/{variantId:guid}", async (Guid productId, Guid variantId, ProductVariantBody body, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new Alnerio.Application.Catalog.Commands.UpdateProductVariantCommand(
                productId, variantId, body.NameAr, body.NameEn, body.Price, body.Barcode, body.SortOrder), ct);
            return Results.NoContent();
        }).WithName("UpdateProductVariant");

        group.MapDelete("/products/{productId:guid}/variants/{variantId:guid}", async (Guid productId, Guid variantId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new Alnerio.Application.Catalog.Commands.DeleteProductVariantCommand(productId, variantId), ct);
            return Results.NoContent();
        }).WithName("DeleteProductVariant");

        // Recipe routes address a recipe line by productId and recipeId. This PATCH sets only the
        // removal price adjustment, using a command from the Inventory namespace, while the
        // substitute commands below come from Catalog.
        group.MapPatch("/products/{productId:guid}/recipe/{recipeId:guid}/removal", async (Guid productId, Guid recipeId, SetRecipeRemovalBody body, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new Alnerio.Application.Inventory.Commands.SetRecipeRemovalCommand(productId, recipeId, body.RemovalPriceAdjustment), ct);
            return Results.NoContent();
        }).WithName("SetRecipeRemoval");

        group.MapPost("/products/{productId:guid}/recipe/{recipeId:guid}/substitutes", async (Guid productId, Guid recipeId, AddRecipeSubstituteBody body, ISender sender, CancellationToken ct) =>
        {
            // The command returns only an identifier, not a DTO.
            var optionId = await sender.Send(new Alnerio.Application.Catalog.Commands.AddRecipeSubstituteCommand(productId, recipeId, body.SubstituteInventoryItemId, body.PriceAdjustment, body.SortOrder), ct);
            // Wrapped in an anonymous object so the JSON body carries the value under the property
            // name id, typed as ApiResponse<object>. This answers 200, not 201, and sets no
            // Location.
            return Results.Ok(ApiResponse<object>.Ok(new { id = optionId }));
        }).WithName("AddRecipeSubstitute");

        group.MapPatch("/products/{productId:guid}/recipe/{recipeId:guid}/substitutes/{optionId:guid}", async (Guid productId, Guid recipeId, Guid optionId, UpdateRecipeSubstituteBody body, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new Alnerio.Application.Catalog.Commands.UpdateRecipeSubstituteCommand(productId, recipeId, optionId, body.PriceAdjustment, body.SortOrder), ct);
            return Results.NoContent();
        }).WithName("UpdateRecipeSubstitute");

        group.MapDelete("/products/{productId:guid}/recipe/{recipeId:guid}/substitutes/{optionId:guid}", async (Guid productId, Guid recipeId, Guid optionId, ISender sender, CancellationToken ct) =>
        {
            await sender.Send(new Alnerio.Application.Catalog.Commands.RemoveRecipeSubstituteCommand(productId, recipeId, optionId), ct);
            return Results.NoContent();
        }).WithName("RemoveRecipeSubstitute");


        // Categories default to page 1 with 50 per page, a larger page than the 20 used for
        // products.
        group.MapGet("/categories", async (int? page, int? pageSize, ISender sender) =>
        {
            var result = await sender.Send(new ListCategoriesQuery(page ?? 1, pageSize ?? 50));
            return Results.Ok(ApiResponse<PagedResult<CategoryDto>>.Ok(result));
        }).WithName("ListCategories");

        group.MapPost("/categories", async (CreateCategoryCommand command, ISender sender) =>
        {
            var category = await sender.Send(command);
            return Results.Created($"/api/catalog/categories/{category.Id}", ApiResponse<CategoryDto>.Ok(category));
        }).WithName("CreateCategory");

        // Names, parent category and sort order travel in the body, while the category id comes
        // only from the route.
        group.MapPut("/categories/{categoryId:guid}", async (Guid categoryId, UpdateCategoryRequest request, ISender sender) =>
        {
            var category = await sender.Send(new UpdateCategoryCommand(categoryId, request.NameAr, request.NameEn, request.ParentCategoryId, request.SortOrder));
            return Results.Ok(ApiResponse<CategoryDto>.Ok(category));
        }).WithName("UpdateCategory");

        group.MapGet("/calculation-types", async (ISender sender) =>
        {
            var calcTypes = await sender.Send(new ListCalculationTypesQuery());
            return Results.Ok(ApiResponse<List<CalculationTypeDto>>.Ok(calcTypes));
        }).WithName("ListCalculationTypes");

        group.MapPost("/calculation-types", async (CreateCalculationTypeCommand command, ISender sender) =>
        {
            var calcType = await sender.Send(command);
            return Results.Created($"/api/catalog/calculation-types/{calcType.Id}", ApiResponse<CalculationTypeDto>.Ok(calcType));
        }).WithName("CreateCalculationType");

        // Twelve arguments are passed positionally from the request. As with UpdateProduct, their
        // order must match UpdateCalculationTypeCommand's parameters, and a new request field is
        // ignored until it is added here.
        group.MapPut("/calculation-types/{id:guid}", async (Guid id, UpdateCalculationTypeRequest request, ISender sender) =>
        {
            var result = await sender.Send(new UpdateCalculationTypeCommand(id, request.NameAr, request.NameEn, request.Rate, request.IsTax, request.SortOrder, request.IsQuickAccess, request.MaxDiscountPercent, request.IsSurcharge, request.Method, request.Basis, request.RoundingRule));
            return Results.Ok(ApiResponse<CalculationTypeDto>.Ok(result));
        }).WithName("UpdateCalculationType");

        // Toggle takes no body and uses a command from the Settings namespace even though the
        // route sits under catalog. It answers 204, so callers re-read the list to see the new
        // status.
        group.MapPost("/calculation-types/{id:guid}/toggle-status", async (Guid id, ISender sender) =>
        {
            await sender.Send(new Alnerio.Application.Settings.Commands.ToggleCalculationTypeStatusCommand(id));
            return Results.NoContent();
        }).WithName("ToggleCalculationTypeStatus");

        group.MapDelete("/calculation-types/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeleteCalculationTypeCommand(id));
            return Results.NoContent();
        }).WithName("DeleteCalculationType");

        // Unlike most delete routes here, which answer 204, this one answers 200 with a fixed
        // message string inside ApiResponse<string>. A client that expects 204 on delete must
        // handle this shape separately.
        group.MapDelete("/categories/{categoryId:guid}", async (Guid categoryId, ISender sender) =>
        {
            await sender.Send(new DeleteCategoryCommand(categoryId));
            return Results.Ok(ApiResponse<string>.Ok("Category deleted successfully."));
        }).WithName("DeleteCategory");

        group.MapPost("/categories/{id:guid}/toggle-status", async (Guid id, ISender sender) =>
        {
            await sender.Send(new ToggleCategoryStatusCommand(id));
            return Results.NoContent();
        }).WithName("ToggleCategoryStatus");

        // Branches

        group.MapGet("/branches", async (ISender sender) =>
        {
            var branches = await sender.Send(new ListBranchesQuery());
            return Results.Ok(ApiResponse<List<BranchDto>>.Ok(branches));
        }).WithName("ListBranches");

        group.MapPost("/branches", async (CreateBranchCommand command, ISender sender) =>
        {
            var branch = await sender.Send(command);
            return Results.Created($"/api/catalog/branches/{branch.Id}", ApiResponse<BranchDto>.Ok(branch));
        }).WithName("CreateBranch");

        group.MapPut("/branches/{id:guid}", async (Guid id, UpdateBranchRequest request, ISender sender) =>
        {
            var branch = await sender.Send(new UpdateBranchCommand(id, request.Name));
            return Results.Ok(ApiResponse<BranchDto>.Ok(branch));
        }).WithName("UpdateBranch");

        // Shift scope is changed through its own route with a command from the Shifts namespace.
        // request.Scope is passed through with no check in this handler, and the updated branch
        // comes back with 200.
        group.MapPut("/branches/{id:guid}/shift-scope", async (Guid id, SetBranchShiftScopeRequest request, ISender sender) =>
        {
            var branch = await sender.Send(new Alnerio.Application.Shifts.Commands.SetBranchShiftScopeCommand(id, request.Scope));
            return Results.Ok(ApiResponse<BranchDto>.Ok(branch));
        }).WithName("SetBranchShiftScope");

        // Branch deletion uses a command from the Inventory commands namespace and returns 204.
        group.MapDelete("/branches/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new Alnerio.Application.Inventory.Commands.DeleteBranchCommand(id));
            return Results.NoContent();
        }).WithName("DeleteBranch");

        // Scale barcode rules

        group.MapGet("/scale-barcode-rules", async (ISender sender) =>
        {
            var rules = await sender.Send(new Alnerio.Application.Catalog.ScaleBarcodes.ListScaleBarcodeRulesQuery());
            return Results.Ok(ApiResponse<List<Alnerio.Application.Catalog.ScaleBarcodes.ScaleBarcodeRuleDto>>.Ok(rules));
        }).WithName("ListScaleBarcodeRules");

        group.MapPost("/scale-barcode-rules", async (Alnerio.Application.Catalog.ScaleBarcodes.CreateScaleBarcodeRuleCommand command, ISender sender) =>
        {
            var rule = await sender.Send(command);
            return Results.Created($"/api/catalog/scale-barcode-rules/{rule.Id}", ApiResponse<Alnerio.Application.Catalog.ScaleBarcodes.ScaleBarcodeRuleDto>.Ok(rule));
        }).WithName("CreateScaleBarcodeRule");

        // The rule's fields are passed positionally in the order Name, Prefix, CodeLength,
        // ValueKind, ValueLength, ValueDecimals, SortOrder. Several are lengths, so a reordering
        // between the request and the command could compile and silently swap them.
        group.MapPut("/scale-barcode-rules/{id:guid}", async (Guid id, ScaleBarcodeRuleRequest r, ISender sender) =>
        {
            var rule = await sender.Send(new Alnerio.Application.Catalog.ScaleBarcodes.UpdateScaleBarcodeRuleCommand(
                id, r.Name, r.Prefix, r.CodeLength, r.ValueKind, r.ValueLength, r.ValueDecimals, r.SortOrder));
            return Results.Ok(ApiResponse<Alnerio.Application.Catalog.ScaleBarcodes.ScaleBarcodeRuleDto>.Ok(rule));
        }).WithName("UpdateScaleBarcodeRule");

        // The active state has its own PUT taking only IsActive; the full update above passes no
        // active flag.
        group.MapPut("/scale-barcode-rules/{id:guid}/active", async (Guid id, SetScaleBarcodeRuleActiveRequest r, ISender sender) =>
        {
            var rule = await sender.Send(new Alnerio.Application.Catalog.ScaleBarcodes.SetScaleBarcodeRuleActiveCommand(id, r.IsActive));
            return Results.Ok(ApiResponse<Alnerio.Application.Catalog.ScaleBarcodes.ScaleBarcodeRuleDto>.Ok(rule));
        }).WithName("SetScaleBarcodeRuleActive");

        // Named price lists

        group.MapGet("/price-lists", async (ISender sender) =>
        {
            var lists = await sender.Send(new Alnerio.Application.Catalog.Pricing.ListPriceListsQuery());
            return Results.Ok(ApiResponse<List<Alnerio.Application.Catalog.Pricing.PriceListSummaryDto>>.Ok(lists));
        }).WithName("ListPriceLists");

        group.MapGet("/price-lists/{id:guid}", async (Guid id, ISender sender) =>
        {
            var list = await sender.Send(new Alnerio.Application.Catalog.Pricing.GetPriceListQuery(id));
            return Results.Ok(ApiResponse<Alnerio.Application.Catalog.Pricing.PriceListDto>.Ok(list));
        }).WithName("GetPriceList");

        // Create and update share PriceListRequest. A missing NameEn becomes string.Empty and
        // missing Entries becomes an empty collection through target-typed new(), so a body with
        // only nameAr sends zero entries. NameAr has no fallback and is passed as received.
        group.MapPost("/price-lists", async (PriceListRequest r, ISender sender) =>
        {
            var list = await sender.Send(new Alnerio.Application.Catalog.Pricing.CreatePriceListCommand(
                r.NameAr, r.NameEn ?? string.Empty, r.Entries ?? new()));
            return Results.Created($"/api/catalog/price-lists/{list.Id}", ApiResponse<Alnerio.Application.Catalog.Pricing.PriceListDto>.Ok(list));
        }).WithName("CreatePriceList");

        // Because Entries falls back to an empty collection, the command cannot tell an update
        // that omitted entries from one that sent an explicitly empty list.
        group.MapPut("/price-lists/{id:guid}", async (Guid id, PriceListRequest r, ISender sender) =>
        {
            var list = await sender.Send(new Alnerio.Application.Catalog.Pricing.UpdatePriceListCommand(
                id, r.NameAr, r.NameEn ?? string.Empty, r.Entries ?? new()));
            return Results.Ok(ApiResponse<Alnerio.Application.Catalog.Pricing.PriceListDto>.Ok(list));
        }).WithName("UpdatePriceList");

        group.MapDelete("/price-lists/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new Alnerio.Application.Catalog.Pricing.DeletePriceListCommand(id));
            return Results.NoContent();
        }).WithName("DeletePriceList");

        // Menus

        group.MapGet("/menus", async (ISender sender) =>
        {
            var menus = await sender.Send(new Alnerio.Application.Catalog.Pricing.ListMenusQuery());
            return Results.Ok(ApiResponse<List<Alnerio.Application.Catalog.Pricing.MenuSummaryDto>>.Ok(menus));
        }).WithName("ListMenus");

        group.MapGet("/menus/{id:guid}", async (Guid id, ISender sender) =>
        {
            var menu = await sender.Send(new Alnerio.Application.Catalog.Pricing.GetMenuQuery(id));
            return Results.Ok(ApiResponse<Alnerio.Application.Catalog.Pricing.MenuDto>.Ok(menu));
        }).WithName("GetMenu");

        group.MapPost("/menus", async (MenuRequest r, ISender sender) =>
        {
            // Menus apply the same fallbacks to NameEn, CategoryIds and ProductIds. For example, a
            // body with nameAr and one product id yields NameEn string.Empty, an empty category
            // list and a single product.
            var menu = await sender.Send(new Alnerio.Application.Catalog.Pricing.CreateMenuCommand(
                r.NameAr, r.NameEn ?? string.Empty, r.CategoryIds ?? new(), r.ProductIds ?? new()));
            return Results.Created($"/api/catalog/menus/{menu.Id}", ApiResponse<Alnerio.Application.Catalog.Pricing.MenuDto>.Ok(menu));
        }).WithName("CreateMenu");

        group.MapPut("/menus/{id:guid}", async (Guid id, MenuRequest r, ISender sender) =>
        {
            // As with price lists, an update that omits CategoryIds or ProductIds cannot be told
            // apart from one that sends empty lists.
            var menu = await sender.Send(new Alnerio.Application.Catalog.Pricing.UpdateMenuCommand(
                id, r.NameAr, r.NameEn ?? string.Empty, r.CategoryIds ?? new(), r.ProductIds ?? new()));
            return Results.Ok(ApiResponse<Alnerio.Application.Catalog.Pricing.MenuDto>.Ok(menu));
        }).WithName("UpdateMenu");

        group.MapDelete("/menus/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new Alnerio.Application.Catalog.Pricing.DeleteMenuCommand(id));
            return Results.NoContent();
        }).WithName("DeleteMenu");

        // Stores (Inventory sub-ledger stores/warehouses)

        group.MapGet("/stores", async (ISender sender) =>
        {
            var stores = await sender.Send(new Alnerio.Application.Inventory.Stores.ListStoresQuery());
            return Results.Ok(ApiResponse<List<Alnerio.Application.Inventory.Stores.StoreDto>>.Ok(stores));
        }).WithName("ListStores");

        // Stores are mapped under /api/catalog but use commands and DTOs from the Inventory stores
        // namespace, and the create body is that command itself.
        group.MapPost("/stores", async (Alnerio.Application.Inventory.Stores.CreateStoreCommand command, ISender sender) =>
        {
            var store = await sender.Send(command);
            return Results.Created($"/api/catalog/stores/{store.Id}", ApiResponse<Alnerio.Application.Inventory.Stores.StoreDto>.Ok(store));
        }).WithName("CreateStore");

        group.MapPut("/stores/{id:guid}", async (Guid id, RenameStoreRequest request, ISender sender) =>
        {
            var store = await sender.Send(new Alnerio.Application.Inventory.Stores.UpdateStoreCommand(id, request.Name));
            return Results.Ok(ApiResponse<Alnerio.Application.Inventory.Stores.StoreDto>.Ok(store));
        }).WithName("UpdateStore");

        // The client's Confirm flag is passed to SetSellingStoreCommand unchanged; this handler
        // does not inspect it.
        group.MapPost("/stores/{id:guid}/selling", async (Guid id, SetSellingStoreRequest request, ISender sender) =>
        {
            var store = await sender.Send(new Alnerio.Application.Inventory.Stores.SetSellingStoreCommand(id, request.Confirm));
            return Results.Ok(ApiResponse<Alnerio.Application.Inventory.Stores.StoreDto>.Ok(store));
        }).WithName("SetSellingStore");

        // Deactivate and reactivate take no body and return the updated store with 200.
        group.MapPost("/stores/{id:guid}/deactivate", async (Guid id, ISender sender) =>
        {
            var store = await sender.Send(new Alnerio.Application.Inventory.Stores.DeactivateStoreCommand(id));
            return Results.Ok(ApiResponse<Alnerio.Application.Inventory.Stores.StoreDto>.Ok(store));
        }).WithName("DeactivateStore");

        group.MapPost("/stores/{id:guid}/reactivate", async (Guid id, ISender sender) =>
        {
            var store = await sender.Send(new Alnerio.Application.Inventory.Stores.ReactivateStoreCommand(id));
            return Results.Ok(ApiResponse<Alnerio.Application.Inventory.Stores.StoreDto>.Ok(store));
        }).WithName("ReactivateStore");
    }
}
