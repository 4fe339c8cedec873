/*
 * Maps the user-management HTTP routes under /api/users. Each handler turns its input into a query
 * or command, sends it through ISender and wraps what comes back in ApiResponse. Lifecycle changes
 * use separate deactivate and activate POST routes rather than an update field. The update route
 * builds its command from the route id plus a request body that does not carry the id.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Identity.Commands;
using Alnerio.Application.Identity.Queries;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Http;

namespace Alnerio.Api.Endpoints;

public static class UserEndpoints
{
    public static void MapUserEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group applies to every route mapped below, so none of these
        // routes accepts an anonymous caller.
        var group = app.MapGroup("/api/users")
            .WithTags("Users")
            .RequireAuthorization();

        group.MapGet("/", async (ISender sender) =>
        {
            var result = await sender.Send(new ListUsersQuery());
            return Results.Ok(ApiResponse<List<Application.Identity.DTOs.UserDetailDto>>.Ok(result));
        })
        .WithName("ListUsers");

        group.MapPost("/", async (CreateUserCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            // The Location header is built from the id of the user the command returns, giving
            // /api/users/{that id}.
            return Results.Created($"/api/users/{result.Id}",
                ApiResponse<Application.Identity.DTOs.UserDetailDto>.Ok(result));
        })
        .WithName("CreateUser");

        // The :guid constraint keeps a segment that is not a Guid from matching this route at all.
        group.MapPut("/{id:guid}", async (Guid id, UpdateUserRequest request, ISender sender) =>
        {
            // The id comes only from the route, and the body fields are copied across in the order
            // the command's constructor takes them. DepartmentIdsProvided defaults to false when
            // the body omits it and is passed through beside DepartmentIds.
            var command = new UpdateUserCommand(
                id, request.FullName, request.BranchId, request.Permissions, request.RoleId,
                request.StartupScreen, request.DepartmentIdsProvided, request.DepartmentIds);
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<Application.Identity.DTOs.UserDetailDto>.Ok(result));
        })
        .WithName("UpdateUser");

        group.MapPost("/{id:guid}/deactivate", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeactivateUserCommand(id));
            return Results.Ok(ApiResponse<string>.Ok("User deactivated successfully."));
        })
        .WithName("DeactivateUser");

        group.MapPost("/{id:guid}/activate", async (Guid id, ISender sender) =>
        {
            await sender.Send(new ActivateUserCommand(id));
            return Results.Ok(ApiResponse<string>.Ok("User activated successfully."));
        })
        .WithName("ActivateUser");
    }
}

/// <summary>Request body for updating a user — maps to UpdateUserCommand.</summary>
public record UpdateUserRequest(
    string FullName,
    Guid? BranchId,
    List<string> Permissions,
    Guid? RoleId = null,
    string? StartupScreen = null,
    bool DepartmentIdsProvided = false,
    List<Guid>? DepartmentIds = null);
