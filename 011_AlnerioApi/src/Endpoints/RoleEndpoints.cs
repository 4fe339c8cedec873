/*
 * Maps role-management routes under /api/roles, all behind authorization, forwarding commands and
 * queries to the mediator and wrapping results in ApiResponse<T>. Create and update return the
 * role DTO the handler produces. Delete returns a confirmation string. The permission list is
 * served straight from Permission.Assignable without going through the mediator.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Identity.Commands;
using Alnerio.Application.Identity.Queries;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

public static class RoleEndpoints
{
    public static void MapRoleEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/roles")
            .WithTags("Roles")
            .RequireAuthorization();

        // List roles
        group.MapGet("/", async (ISender sender) =>
        {
            var result = await sender.Send(new ListRolesQuery());
            return Results.Ok(ApiResponse<List<Application.Identity.DTOs.RoleDto>>.Ok(result));
        })
        .WithName("ListRoles");

        // Create custom role
        group.MapPost("/", async (CreateRoleCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            // The Location header is built from the Id of the role the handler returns, so it
            // points at the newly created role.
            return Results.Created($"/api/roles/{result.Id}", ApiResponse<Application.Identity.DTOs.RoleDto>.Ok(result));
        })
        .WithName("CreateRole");

        // Update custom role
        group.MapPut("/{id:guid}", async (Guid id, UpdateRoleRequest request, ISender sender) =>
        {
            // The id comes from the route and only Name and Permissions from the body, so a
            // request body cannot target a different role.
            var result = await sender.Send(new UpdateRoleCommand(id, request.Name, request.Permissions));
            return Results.Ok(ApiResponse<Application.Identity.DTOs.RoleDto>.Ok(result));
        })
        .WithName("UpdateRole");

        // Delete custom role
        group.MapDelete("/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeleteRoleCommand(id));
            // This returns 200 with a message string instead of an empty response, keeping the
            // same envelope as the other routes.
            return Results.Ok(ApiResponse<string>.Ok("Role deleted successfully."));
        })
        .WithName("DeleteRole");

        // List available permissions
        group.MapGet("/permissions", () =>
        {
            return Results.Ok(ApiResponse<string[]>.Ok(Permission.Assignable));
        })
        .WithName("ListPermissions");
    }
}

/// <summary>
/// Body shape for the PUT route. It has no Id because the route segment supplies it.
/// </summary>
public record UpdateRoleRequest(string Name, List<string> Permissions);
