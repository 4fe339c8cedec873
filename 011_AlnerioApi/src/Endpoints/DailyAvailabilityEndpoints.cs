/*
 * Exposes daily product availability over HTTP in two authorized route groups: catalog routes read
 * and configure per-branch availability settings, and POS routes read and adjust the current day's
 * quantities and close or reopen the day. Each handler binds route, query and body values into a
 * query or command record, passes it to ISender.Send, and wraps the returned data in
 * ApiResponse.Ok with a 200 result. This file does no validation or error handling, so anything
 * Send throws propagates to the host pipeline.
 */
using Alnerio.Application.Catalog.DailyAvailability;
using Alnerio.Application.Common.Models;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

public static class DailyAvailabilityEndpoints
{
    public static void MapDailyAvailabilityEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route in this group requires an authenticated caller; no policy is named, so the
        // default authorization policy applies.
        var catalog = app.MapGroup("/api/catalog")
            .WithTags("DailyAvailability")
            .RequireAuthorization();

        // The :guid constraint means a non-GUID segment matches no route and returns 404 rather
        // than reaching the handler.
        catalog.MapGet("/products/{productId:guid}/daily-availability", async (Guid productId, ISender sender) =>
        {
            var result = await sender.Send(new GetProductDailyAvailabilityQuery(productId));
            return Microsoft.AspNetCore.Http.Results.Ok(ApiResponse<List<ProductDailyAvailabilityDto>>.Ok(result));
        })
        .WithName("GetProductDailyAvailability");

        // Both IDs come from the route and the settings come from the JSON body, so one call
        // configures one product at one branch.
        catalog.MapPut("/products/{productId:guid}/daily-availability/{branchId:guid}", async (
            Guid productId,
            Guid branchId,
            SetDailyAvailabilityRequest request,
            ISender sender) =>
        {
            // The body fields pass straight through; OpeningQuantity, ApplyToToday and
            // ExpectedRowVersion fall back to null, false and null when the client omits them.
            var result = await sender.Send(new SetDailyAvailabilityCommand(
                productId, branchId,
                request.Policy, request.ResetQuantity, request.OverSell, request.IsActive,
                request.OpeningQuantity, request.ApplyToToday, request.ExpectedRowVersion));
            return Microsoft.AspNetCore.Http.Results.Ok(ApiResponse<List<ProductDailyAvailabilityDto>>.Ok(result));
        })
        .WithName("SetProductDailyAvailability");

        // branchId and date are non-nullable query parameters, so a request missing either fails
        // binding before the handler runs.
        catalog.MapGet("/daily-availability/days", async (
            Guid branchId,
            DateOnly date,
            ISender sender) =>
        {
            var result = await sender.Send(new GetDailyAvailabilityDaysQuery(branchId, date));
            return Microsoft.AspNetCore.Http.Results.Ok(ApiResponse<List<DailyAvailabilityDayDto>>.Ok(result));
        })
        .WithName("GetDailyAvailabilityDays");

        var pos = app.MapGroup("/api/pos/daily-availability")
            .WithTags("DailyAvailability")
            .RequireAuthorization();

        // Route "" maps the group root itself; branchId is optional and is forwarded as null when
        // absent.
        pos.MapGet("", async (Guid? branchId, ISender sender) =>
        {
            var result = await sender.Send(new GetDailyAvailabilityQuery(branchId));
            return Microsoft.AspNetCore.Http.Results.Ok(ApiResponse<List<DailyAvailabilityRowDto>>.Ok(result));
        })
        .WithName("GetDailyAvailability");

        pos.MapPost("/{productId:guid}/add", async (Guid productId, AddDailyQuantityRequest request, ISender sender) =>
        {
            // Named arguments keep Quantity, BranchId and IdempotencyKey tied to the matching
            // command parameters regardless of their order.
            var result = await sender.Send(new AddDailyQuantityCommand(productId, Quantity: request.Quantity, BranchId: request.BranchId, IdempotencyKey: request.IdempotencyKey));
            return Microsoft.AspNetCore.Http.Results.Ok(ApiResponse<DailyAvailabilityRowDto>.Ok(result));
        })
        .WithName("AddDailyQuantity");

        pos.MapPost("/{productId:guid}/set", async (Guid productId, SetDailyQuantityRequest request, ISender sender) =>
        {
            // Remaining is passed as given, unlike the add route's Quantity, so the two POS routes
            // differ only in which command receives the number.
            var result = await sender.Send(new SetDailyQuantityCommand(productId, Remaining: request.Remaining, BranchId: request.BranchId, IdempotencyKey: request.IdempotencyKey));
            return Microsoft.AspNetCore.Http.Results.Ok(ApiResponse<DailyAvailabilityRowDto>.Ok(result));
        })
        .WithName("SetDailyQuantity");

        // The body is nullable, so a POST with no body still binds, and request?.BranchId then
        // yields null.
        pos.MapPost("/close-day", async (CloseAvailabilityDayRequest? request, ISender sender) =>
        {
            var result = await sender.Send(new CloseAvailabilityDayCommand(request?.BranchId));
            return Microsoft.AspNetCore.Http.Results.Ok(ApiResponse<List<DailyAvailabilityRowDto>>.Ok(result));
        })
        .WithName("CloseAvailabilityDay");

        pos.MapGet("/close-preview", async (Guid? branchId, ISender sender) =>
        {
            var result = await sender.Send(new GetCloseDayPreviewQuery(branchId));
            return Microsoft.AspNetCore.Http.Results.Ok(ApiResponse<CloseDayPreviewDto>.Ok(result));
        })
        .WithName("GetCloseDayPreview");

        // As with close-day, a missing body sends a command with both BranchId and ProductId null.
        pos.MapPost("/reopen-day", async (ReopenAvailabilityDayRequest? request, ISender sender) =>
        {
            var result = await sender.Send(new ReopenAvailabilityDayCommand(request?.BranchId, request?.ProductId));
            return Microsoft.AspNetCore.Http.Results.Ok(ApiResponse<List<DailyAvailabilityRowDto>>.Ok(result));
        })
        .WithName("ReopenAvailabilityDay");
    }

    // --- Request DTOs ---
    public sealed record SetDailyAvailabilityRequest(
        string Policy,
        decimal ResetQuantity,
        string OverSell,
        bool IsActive,
        decimal? OpeningQuantity = null,
        bool ApplyToToday = false,
        uint? ExpectedRowVersion = null);

    public sealed record AddDailyQuantityRequest(
        decimal Quantity,
        Guid? BranchId = null,
        string? IdempotencyKey = null);

    public sealed record SetDailyQuantityRequest(
        decimal Remaining,
        Guid? BranchId = null,
        string? IdempotencyKey = null);

    /// <summary>
    /// Every field defaults to null so that an empty JSON object is accepted.
    /// </summary>
    public sealed record CloseAvailabilityDayRequest(Guid? BranchId = null);

    public sealed record ReopenAvailabilityDayRequest(Guid? BranchId = null, Guid? ProductId = null);
}
