/*
 * Registers the HTTP routes for entity types, entity instances and feature flags under one route
 * group that requires authorization. Each handler builds a query or command from route values, the
 * query string or a JSON body. It sends that through the injected ISender and wraps the result in
 * ApiResponse. Creates answer 201 with a Location from the returned Id, the delete answers 204,
 * and all other routes answer 200.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Entities.Commands;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Application.Entities.Queries;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

public static class EntityEndpoints
{
    public static void MapEntityEndpoints(this IEndpointRouteBuilder app)
    {
        // The tag and the authorization requirement set on the group apply to every route mapped
        // below, so no route needs its own call.
        var group = app.MapGroup("/api/entities")
            .WithTags("Entities")
            .RequireAuthorization();

        // Entity Types
        group.MapGet("/types", async (ISender sender) =>
        {
            var result = await sender.Send(new ListEntityTypesQuery());
            return Results.Ok(ApiResponse<List<EntityTypeDto>>.Ok(result));
        }).WithName("ListEntityTypes");

        // The :guid constraint means a segment such as /types/abc matches no route, so the handler
        // never receives a malformed id.
        group.MapGet("/types/{entityTypeId:guid}", async (Guid entityTypeId, ISender sender) =>
        {
            var result = await sender.Send(new GetEntityTypeQuery(entityTypeId));
            return Results.Ok(ApiResponse<EntityTypeDto>.Ok(result));
        }).WithName("GetEntityType");

        group.MapPost("/types", async (CreateEntityTypeCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            // The Location path is built from the Id the handler returns and must stay in step
            // with the GET-by-id route above.
            return Results.Created($"/api/entities/types/{result.Id}", ApiResponse<EntityTypeDto>.Ok(result));
        }).WithName("CreateEntityType");

        group.MapPut("/types/{id:guid}", async (Guid id, UpdateEntityTypeRequest request, ISender sender) =>
        {
            // The command's id is always the route id, whatever the body holds; only the remaining
            // fields come from the request body.
            var result = await sender.Send(new UpdateEntityTypeCommand(id, request.NameAr, request.NameEn, request.DefaultState, request.StatesJson, request.CustomFieldsJson));
            return Results.Ok(ApiResponse<EntityTypeDto>.Ok(result));
        }).WithName("UpdateEntityType");

        group.MapDelete("/types/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeleteEntityTypeCommand(id));
            return Results.NoContent();
        }).WithName("DeleteEntityType");

        // Entity Instances
        group.MapGet("/types/{entityTypeId:guid}/instances", async (Guid entityTypeId, string? state, ISender sender) =>
        {
            // The state filter comes from the query string and is optional; when absent, null is
            // passed on to the query unchanged.
            var result = await sender.Send(new ListEntityInstancesQuery(entityTypeId, state));
            return Results.Ok(ApiResponse<List<EntityInstanceDto>>.Ok(result));
        }).WithName("ListEntityInstances");

        group.MapPost("/instances", async (CreateEntityInstanceCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Created($"/api/entities/instances/{result.Id}", ApiResponse<EntityInstanceDto>.Ok(result));
        }).WithName("CreateEntityInstance");

        group.MapPut("/instances/{id:guid}", async (Guid id, UpdateEntityInstanceRequest request, ISender sender) =>
        {
            var result = await sender.Send(new UpdateEntityInstanceCommand(id, request.Name, request.FieldValuesJson));
            return Results.Ok(ApiResponse<EntityInstanceDto>.Ok(result));
        }).WithName("UpdateEntityInstance");

        group.MapPost("/instances/{entityInstanceId:guid}/state", async (Guid entityInstanceId, ChangeStateRequest request, ISender sender) =>
        {
            // Both state names come from the body, while the instance id comes from the route.
            var result = await sender.Send(new ChangeEntityStateCommand(entityInstanceId, request.FromState, request.ToState));
            return Results.Ok(ApiResponse<EntityInstanceDto>.Ok(result));
        }).WithName("ChangeEntityState");

        group.MapPost("/instances/{entityInstanceId:guid}/ready", async (Guid entityInstanceId, MarkEntityReadyRequest request, ISender sender) =>
        {
            var result = await sender.Send(new MarkEntityReadyCommand(entityInstanceId, request.FromState));
            return Results.Ok(ApiResponse<EntityInstanceDto>.Ok(result));
        }).WithName("MarkEntityReady");

        // Feature Flags
        group.MapGet("/features", async (ISender sender) =>
        {
            var result = await sender.Send(new GetFeaturesQuery());
            return Results.Ok(ApiResponse<List<FeatureFlagDto>>.Ok(result));
        }).WithName("GetFeatures");

        // Toggling uses POST on the same path as the list and answers 200 with the changed flag,
        // not 201.
        group.MapPost("/features", async (ToggleFeatureCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<FeatureFlagDto>.Ok(result));
        }).WithName("ToggleFeature");
    }
}

public record ChangeStateRequest(string FromState, string ToState);
public record MarkEntityReadyRequest(string FromState);
