/*
 * Maps the authentication HTTP routes as minimal API endpoints, most of which hand the bound
 * request body to an ISender and wrap the result in ApiResponse.Ok. The routes that act on the
 * caller's session (select-tenant, switch-tenant, change-password and logout) read the session id
 * from the caller's claims through AuthSessions.SessionIdOf. The anonymous register, login,
 * select-tenant and refresh routes share the "auth" rate-limit policy. The permissions route calls
 * the permission resolver directly instead of going through the sender. The create-owner route is
 * mapped by a separate extension method outside the group.
 */
using Microsoft.AspNetCore.Mvc;
using Alnerio.Api.Desktop;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Security;
using Alnerio.Application.Identity.Commands;
using Alnerio.Application.Identity.Queries;
using Alnerio.Application.Identity.Services;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

public static class AuthEndpoints
{
    public static void MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        // The "/api/auth" prefix and the tag apply to every route mapped on this group, which is
        // why create-owner repeats both itself.
        var group = app.MapGroup("/api/auth").WithTags("Authentication");

        group.MapPost("/register", async (RegisterTenantCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            // Tenant has no access token by design (it's pending approval). The
            // signup UI polls the status endpoint below until approved.
            return Results.Accepted($"/api/auth/tenant-status/{result.TenantId}",
                ApiResponse<RegisterResponse>.Ok(result));
        })
        .AllowAnonymous()
        .RequireRateLimiting("auth")
        .WithName("RegisterTenant");

        group.MapPost("/login", async (LoginCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<LoginResponse>.Ok(result));
        })
        .AllowAnonymous()
        .RequireRateLimiting("auth")
        .WithName("Login");

        group.MapPost("/select-tenant", async (
            SelectTenantCommand command, HttpContext http, ISender sender) =>
        {
            // The with-expression replaces any SessionId the client sent in the body with the one
            // taken from the caller's claims.
            var result = await sender.Send(
                command with { SessionId = AuthSessions.SessionIdOf(http.User) });
            return Results.Ok(ApiResponse<Alnerio.Application.Identity.DTOs.AuthResponse>.Ok(result));
        })
        .AllowAnonymous()
        .RequireRateLimiting("auth")
        .WithName("SelectTenant");

        // This route requires authorization and, unlike the anonymous credential routes, attaches
        // no rate-limit policy.
        group.MapPost("/switch-tenant", async (
            SwitchTenantCommand command, HttpContext http, ISender sender) =>
        {
            var result = await sender.Send(
                command with { SessionId = AuthSessions.SessionIdOf(http.User) });
            return Results.Ok(ApiResponse<Alnerio.Application.Identity.DTOs.AuthResponse>.Ok(result));
        })
        .RequireAuthorization()
        .WithName("SwitchTenant");

        group.MapPost("/refresh", async (RefreshTokenCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<Alnerio.Application.Identity.DTOs.AuthResponse>.Ok(result));
        })
        .AllowAnonymous()
        .RequireRateLimiting("auth")
        .WithName("RefreshToken");

        // The :guid constraint stops a non-GUID id from matching this route, so the handler never
        // sees one. This is the URL that register returns in its 202 response.
        group.MapGet("/tenant-status/{tenantId:guid}", async (Guid tenantId, ISender sender) =>
        {
            var result = await sender.Send(new GetTenantStatusQuery(tenantId));
            return Results.Ok(ApiResponse<TenantStatusResponse>.Ok(result));
        })
        .AllowAnonymous()
        .WithName("GetTenantStatus");

        // The query carries no arguments, so its handler has to identify the user from state
        // outside this call.
        group.MapGet("/me", async (ISender sender) =>
        {
            var result = await sender.Send(new GetCurrentUserQuery());
            return Results.Ok(ApiResponse<Alnerio.Application.Identity.DTOs.UserDto>.Ok(result));
        })
        .RequireAuthorization()
        .WithName("GetCurrentUser");

        group.MapPost("/change-password", async (
            ChangePasswordCommand command, HttpContext http, ISender sender) =>
        {
            var result = await sender.Send(
                command with { SessionId = AuthSessions.SessionIdOf(http.User) });
            return Results.Ok(ApiResponse<string>.Ok(result));
        })
        .RequireAuthorization()
        .WithName("ChangePassword");

        // No body is bound here. The command is built only from the session id in the caller's
        // claims.
        group.MapPost("/logout", async (HttpContext http, ISender sender) =>
        {
            var result = await sender.Send(
                new LogoutCommand { SessionId = AuthSessions.SessionIdOf(http.User) });
            return Results.Ok(ApiResponse<string>.Ok(result));
        })
        .RequireAuthorization()
        .WithName("Logout");

        // The calling user's effective permissions and resolved role.
        group.MapGet("/me/permissions", async (
            Alnerio.Application.Common.Interfaces.ICurrentTenantService tenant,
            Alnerio.Application.Common.Interfaces.IPermissionResolver resolver,
            CancellationToken ct) =>
        {
            // The tenant and user ids come from the injected current-tenant service, not from the
            // request body or route.
            var effective = await resolver.ResolveAsync(tenant.TenantId, tenant.UserId, ct);
            // ToArray copies the resolved permissions into the array that the DTO exposes. The
            // role and startup fields are passed through unchanged.
            return Results.Ok(ApiResponse<MyPermissionsDto>.Ok(new MyPermissionsDto(
                effective.Permissions.ToArray(), effective.RoleId, effective.RoleName,
                effective.StartupScreen)));
        })
        .RequireAuthorization()
        .WithName("GetMyPermissions");
    }

    /// <summary>
    /// Creates the first owner/admin account on a local device. The route is
    /// gated by <see cref="ProofOfPresence.Require"/> together with a setup code
    /// checked through <see cref="ISetupCodeVerifier"/>.
    /// </summary>
    public static void MapCreateOwnerEndpoint(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/auth/create-owner", async (CreateOwnerAccountCommand command, ISender sender, HttpContext http, ISetupCodeVerifier setupCode) =>
        {
            // The command is sent only after Require returns, so account creation never starts
            // before the presence and setup-code check.
            ProofOfPresence.Require(http, setupCode);
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<Alnerio.Application.Identity.DTOs.AuthResponse>.Ok(result));
        })
        .AllowAnonymous()
        .RequireRateLimiting("auth")
        .WithTags("Authentication")
        .WithName("CreateOwnerAccount");
    }
}

/// <summary>
/// The response shape for /me/permissions. The three nullable fields carry whatever the resolver
/// produced, including null.
/// </summary>
public record MyPermissionsDto(string[] Permissions, Guid? RoleId, string? RoleName, string? StartupScreen);
