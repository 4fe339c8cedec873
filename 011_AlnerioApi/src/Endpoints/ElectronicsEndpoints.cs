/*
 * Maps authorized electronics routes for warranty status reports and return-merchandise (RMA)
 * requests, forwarding each request to the mediator and wrapping the result in ApiResponse. Unlike
 * the device routes, no cancellation token is passed to Send.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.Commands;
using Alnerio.Application.Inventory.Queries.Reports;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Http;

namespace Alnerio.Api.Endpoints;

public static class ElectronicsEndpoints
{
    public static void MapElectronicsEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/electronics")
            .WithTags("Electronics")
            .RequireAuthorization();

        // All filters are optional query parameters; with none given, the query asks for page 1
        // with 20 rows.
        group.MapGet("/warranty", async (
            int? page, int? pageSize, Guid? itemId, string? status, Guid? storeId,
            ISender sender) =>
        {
            var result = await sender.Send(new WarrantyStatusQuery(
                page ?? 1, pageSize ?? 20, itemId, status, storeId));
            return Results.Ok(ApiResponse<WarrantyStatusReportDto>.Ok(result));
        })
        .WithName("GetWarrantyStatus");

        // The JSON body binds directly to the command, so its fields must match the command's
        // properties.
        group.MapPost("/rma", async (CreateRmaRequestCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<RmaRequestDto>.Ok(result));
        })
        .WithName("CreateRmaRequest");

        // The guid constraint means a non-GUID id never matches this route.
        group.MapPost("/rma/{id:guid}/status", async (Guid id, UpdateRmaStatusRequest body, ISender sender) =>
        {
            // Combines the route id with the action, notes and store from the body.
            var result = await sender.Send(new UpdateRmaStatusCommand(id, body.Action, body.Notes, body.StoreId));
            return Results.Ok(ApiResponse<RmaRequestDto>.Ok(result));
        })
        .WithName("UpdateRmaStatus");

        group.MapGet("/rma", async (int? page, int? pageSize, string? status, Guid? itemId, ISender sender) =>
        {
            var result = await sender.Send(new RmaListQuery(page ?? 1, pageSize ?? 20, status, itemId));
            return Results.Ok(ApiResponse<PagedResult<RmaRequestDto>>.Ok(result));
        })
        .WithName("ListRmaRequests");
    }
}
