using System.Text.Json;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.Services;
using Microsoft.AspNetCore.Http;

namespace Alnerio.Infrastructure.MultiTenancy;

/// <summary>
/// The shared revoked-session gate. Applied after JWT validation, it rejects
/// a token whose user is deactivated or whose session is no longer live, so
/// such tokens stop working before they expire.
/// </summary>
public static class SessionGate
{
    public const string RevokedCode = "SESSION_REVOKED";

    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Writes the uniform 401 and returns false when the caller
    /// must stop; true when the request may continue to the resource.</summary>
    public static async Task<bool> AllowAsync(
        HttpContext context,
        Guid userId,
        EffectivePermissions effective,
        ISessionLiveness sessions)
    {
        // A deactivated user is rejected without a liveness lookup.
        var revoked = effective.Deactivated;
        // The liveness check runs only when there is a user ID and the token carries a session ID;
        // tokens without one pass on deactivation state alone.
        if (!revoked && userId != Guid.Empty
            && AuthSessions.SessionIdOf(context.User) is { } sessionId)
        {
            // Cancelled together with the request.
            revoked = !await sessions.IsLiveAsync(sessionId, userId, context.RequestAborted);
        }

        if (!revoked)
        {
            return true;
        }

        // The response is written here, so callers must not write to it again after a false
        // return.
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(
            JsonSerializer.Serialize(new
            {
                success = false,
                code = RevokedCode,
                message = "This sign-in has ended (signed out, or the account was deactivated). Please sign in again.",
            }, JsonOptions),
            context.RequestAborted);
        return false;
    }
}
