/*
 * Exposes the signed-in caller's notifications over HTTP under /api/notifications by passing each
 * request through the mediator. Every handler binds or builds a query or command, sends it with
 * ISender, wraps the outcome in ApiResponse and returns 200 OK.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Notifications.Commands;
using Alnerio.Application.Notifications.Queries;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Alnerio.Api.Endpoints;

public static class NotificationEndpoints
{
    public static void MapNotificationEndpoints(this IEndpointRouteBuilder app)
    {
        // Tags and authorization set on the group apply to all four routes, so unauthenticated
        // calls are refused before any handler runs.
        var group = app.MapGroup("/api/notifications")
            .WithTags("Notifications")
            .RequireAuthorization();

        // AsParameters binds the query's properties individually, such as paging values, rather
        // than reading a JSON body.
        group.MapGet("/", async ([AsParameters] ListNotificationsQuery query, ISender sender) =>
        {
            var result = await sender.Send(query);
            return Results.Ok(ApiResponse<Alnerio.Application.Common.Models.PagedResult<Alnerio.Application.Notifications.DTOs.NotificationDto>>.Ok(result));
        })
        .WithName("ListNotifications");

        group.MapGet("/unread-count", async (ISender sender) =>
        {
            // The query takes no values from the request.
            var count = await sender.Send(new GetUnreadCountQuery());
            return Results.Ok(ApiResponse<int>.Ok(count));
        })
        .WithName("GetUnreadNotificationCount");

        group.MapPost("/mark-read", async (MarkNotificationsReadCommand command, ISender sender) =>
        {
            // The command's result is discarded; the response always carries a fixed confirmation
            // message.
            await sender.Send(command);
            return Results.Ok(ApiResponse<string>.Ok("Notifications marked as read."));
        })
        .WithName("MarkNotificationsRead");

        group.MapPost("/mark-all-read", async (ISender sender) =>
        {
            await sender.Send(new MarkAllNotificationsReadCommand());
            return Results.Ok(ApiResponse<string>.Ok("All notifications marked as read."));
        })
        .WithName("MarkAllNotificationsRead");
    }
}
