/*
 * Registers the entity-screen HTTP routes under one group. Each handler builds a query or command,
 * sends it through ISender, and wraps the result in ApiResponse, returns NoContent, or returns a
 * raw file. The screen id always comes from the route path. PUT bodies are request records whose
 * fields are copied into commands next to that id, so the body cannot choose which screen is
 * changed. Only the background GET skips the ApiResponse wrapper and streams image bytes with its
 * own headers.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.EntityScreens.Commands;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Application.EntityScreens.Queries;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Alnerio.Api.Endpoints;

public static class EntityScreenEndpoints
{
    public static void MapEntityScreenEndpoints(this IEndpointRouteBuilder app)
    {
        // Every endpoint below inherits the /api/entity-screens prefix, the EntityScreens tag and
        // the authorization requirement from this group, so a call without valid authorization is
        // rejected before any handler runs.
        var group = app.MapGroup("/api/entity-screens").WithTags("EntityScreens").RequireAuthorization();

        group.MapGet("/", async (ISender sender) =>
        {
            var result = await sender.Send(new ListEntityScreensQuery());
            return Results.Ok(ApiResponse<List<EntityScreenDto>>.Ok(result));
        }).WithName("ListEntityScreens");

        group.MapPost("/", async (CreateEntityScreenCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            // The Location header is built from the Id that the handler returns, so it points at
            // the newly created screen's own path.
            return Results.Created($"/api/entity-screens/{result.Id}", ApiResponse<EntityScreenDto>.Ok(result));
        }).WithName("CreateEntityScreen");

        // Because of the :guid constraint, a non-GUID id does not match this route at all, and the
        // handler never receives it.
        group.MapPut("/{id:guid}", async (Guid id, UpdateEntityScreenRequest request, ISender sender) =>
        {
            var result = await sender.Send(new UpdateEntityScreenCommand(id, request.Name, request.SortOrder, request.IconName, request.ScreenType, request.CanvasWidth, request.CanvasHeight));
            return Results.Ok(ApiResponse<EntityScreenDto>.Ok(result));
        }).WithName("UpdateEntityScreen");

        group.MapDelete("/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeleteEntityScreenCommand(id));
            return Results.NoContent();
        }).WithName("DeleteEntityScreen");

        group.MapGet("/{id:guid}/background", async (Guid id, HttpContext http, ISender sender) =>
        {
            var result = await sender.Send(new GetEntityScreenBackgroundQuery(id));
            // 31536000 seconds is 365 days, and immutable tells browsers not to revalidate the
            // image during that time.
            http.Response.Headers.CacheControl = "private, max-age=31536000, immutable";
            http.Response.Headers.ETag = $"\"{result.Version}\"";
            http.Response.Headers.XContentTypeOptions = "nosniff";
            // The nosniff header and the sandboxed default-src 'none' policy stop the browser from
            // reinterpreting the bytes or running anything in them if the file is opened directly.
            http.Response.Headers.ContentSecurityPolicy = "default-src 'none'; sandbox";
            return Results.File(result.Data, result.ContentType);
        }).WithName("GetEntityScreenBackground");

        group.MapPut("/{id:guid}/background", async (Guid id, SetEntityScreenBackgroundRequest request, ISender sender) =>
        {
            var result = await sender.Send(new SetEntityScreenBackgroundCommand(id, request.ImageData));
            return Results.Ok(ApiResponse<EntityScreenBackgroundInfoDto>.Ok(result));
        }).WithName("SetEntityScreenBackground");

        group.MapDelete("/{id:guid}/background", async (Guid id, ISender sender) =>
        {
            // Unlike deleting a whole screen, removing the background returns the updated
            // background info instead of NoContent.
            var result = await sender.Send(new RemoveEntityScreenBackgroundCommand(id));
            return Results.Ok(ApiResponse<EntityScreenBackgroundInfoDto>.Ok(result));
        }).WithName("RemoveEntityScreenBackground");

        group.MapGet("/{id:guid}/items", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new GetScreenItemsQuery(id));
            return Results.Ok(ApiResponse<List<EntityScreenItemDto>>.Ok(result));
        }).WithName("GetScreenItems");

        group.MapPut("/{id:guid}/items", async (Guid id, UpdateScreenItemsRequest request, ISender sender) =>
        {
            await sender.Send(new UpdateScreenItemsCommand(id, request.Items));
            return Results.NoContent();
        }).WithName("UpdateScreenItems");
    }
}
