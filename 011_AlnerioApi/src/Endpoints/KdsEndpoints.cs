/*
 * Maps the KDS HTTP routes onto one route group. Each handler builds a command or query from the
 * route, query string or body, and awaits the injected ISender. It then wraps the returned DTO in
 * ApiResponse.Ok, except the delete route. No handler reads or writes data itself, so validation,
 * persistence and missing-record behavior depend on whatever handles each request type. The routes
 * exist only once MapKdsEndpoints is called on the app's route builder.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.KDS.Commands;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Application.KDS.Queries;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

public static class KdsEndpoints
{
    public static void MapKdsEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits the /api/kds prefix, the KDS tag and the authorization
        // requirement from this group, so none of them is reachable without passing authorization.
        var group = app.MapGroup("/api/kds")
            .WithTags("KDS")
            .RequireAuthorization();

        // ===== Station CRUD =====

        group.MapGet("/stations", async (Guid? branchId, ISender sender) =>
        {
            // branchId binds from the query string and is null when omitted, and that null is
            // passed to the query unchanged.
            var stations = await sender.Send(new ListKdsStationsQuery(branchId));
            return Results.Ok(ApiResponse<List<KdsStationDto>>.Ok(stations));
        })
        .WithName("ListKdsStations");

        group.MapPost("/stations", async (CreateKdsStationCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            // The Location header is built from the created station's Id, matching the PUT and
            // DELETE routes: an Id of X gives /api/kds/stations/X.
            return Results.Created($"/api/kds/stations/{result.Id}", ApiResponse<KdsStationDto>.Ok(result));
        })
        .WithName("CreateKdsStation");

        // The guid constraint means a non-GUID segment never matches this route instead of
        // reaching the handler.
        group.MapPut("/stations/{id:guid}", async (Guid id, UpdateKdsStationCommand command, ISender sender) =>
        {
            // The with expression overwrites any Id in the body with the route id, so a body Id of
            // A sent to /stations/B updates B.
            var result = await sender.Send(command with { Id = id });
            return Results.Ok(ApiResponse<KdsStationDto>.Ok(result));
        })
        .WithName("UpdateKdsStation");

        group.MapDelete("/stations/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeleteKdsStationCommand(id));
            // It answers 204 with no body, so unlike every other handler here it sends no
            // ApiResponse wrapper.
            return Results.NoContent();
        })
        .WithName("DeleteKdsStation");

        // ===== Station Routing =====

        group.MapGet("/stations/{id:guid}/routing", async (Guid id, ISender sender) =>
        {
            var routing = await sender.Send(new ListStationRoutingQuery(id));
            return Results.Ok(ApiResponse<List<KdsStationRoutingDto>>.Ok(routing));
        })
        .WithName("ListStationRouting");

        group.MapGet("/stations/{id:guid}/routing/elsewhere", async (Guid id, ISender sender) =>
        {
            var dtos = await sender.Send(new ListRoutedElsewhereQuery(id));
            return Results.Ok(ApiResponse<List<KdsRoutedElsewhereDto>>.Ok(dtos));
        })
        .WithName("ListRoutedElsewhere");

        group.MapPut("/stations/{id:guid}/routing", async (Guid id, SetStationRoutingCommand command, ISender sender) =>
        {
            // As with the station update, the route id replaces any StationId supplied in the
            // body.
            var result = await sender.Send(command with { StationId = id });
            return Results.Ok(ApiResponse<List<KdsStationRoutingDto>>.Ok(result));
        })
        .WithName("SetStationRouting");

        // ===== Tickets =====

        group.MapGet("/stations/{id:guid}/tickets", async (Guid id, ISender sender) =>
        {
            var tickets = await sender.Send(new GetActiveKdsTicketsQuery(id));
            return Results.Ok(ApiResponse<List<KdsTicketDto>>.Ok(tickets));
        })
        .WithName("GetActiveKdsTickets");

        group.MapPost("/tickets/{id:guid}/advance", async (Guid id, ISender sender) =>
        {
            // No body is read, so the ticket id from the route is the only input.
            var result = await sender.Send(new AdvanceKdsTicketStateCommand(id));
            return Results.Ok(ApiResponse<KdsTicketDto>.Ok(result));
        })
        .WithName("AdvanceKdsTicketState");

        group.MapPost("/tickets/{id:guid}/recall", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new RecallKdsTicketCommand(id));
            return Results.Ok(ApiResponse<KdsTicketDto>.Ok(result));
        })
        .WithName("RecallKdsTicket");

        group.MapPost("/tickets/{id:guid}/rush", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new SetRushPriorityCommand(id));
            return Results.Ok(ApiResponse<KdsTicketDto>.Ok(result));
        })
        .WithName("SetRushPriority");

        // ===== Station Stats =====

        group.MapGet("/stations/{stationId:guid}/stats", async (Guid stationId, ISender sender) =>
        {
            // The route segment is named stationId rather than id, so the lambda parameter must
            // keep that name for binding to work.
            var stats = await sender.Send(new GetKdsStationStatsQuery(stationId));
            return Results.Ok(ApiResponse<KdsStationStatsDto>.Ok(stats));
        })
        .WithName("GetKdsStationStats");

        // ===== Customer-Facing Ticket Status =====

        group.MapGet("/ticket-status/{ticketId:guid}", async (Guid ticketId, ISender sender) =>
        {
            var result = await sender.Send(new GetTicketKdsStatusQuery(ticketId));
            return Results.Ok(ApiResponse<TicketKdsStatusDto>.Ok(result));
        })
        .WithName("GetTicketKdsStatus");
    }
}
