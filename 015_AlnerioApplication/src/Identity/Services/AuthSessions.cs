using System.Security.Claims;

namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Sign-in session facts shared by the token issuer and its readers: how long a refresh token
/// lives, and which access-token claim carries the session id.
/// </summary>
public static class AuthSessions
{
    /// <summary>Every refresh token is issued for exactly this long.</summary>
    public static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(7);

    /// <summary>The access-token claim that names the sign-in session.</summary>
    public const string SessionIdClaim = "sid";

    /// <summary>The session the principal's token belongs to; null when it carries none.</summary>
    public static Guid? SessionIdOf(ClaimsPrincipal? user)
        => Guid.TryParse(user?.FindFirst(SessionIdClaim)?.Value, out var id) ? id : null;
}
