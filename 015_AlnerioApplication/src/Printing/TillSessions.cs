using System.Linq;
using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Identity.Entities;

namespace Alnerio.Application.Printing;

/// <summary>Derives which users are signed into a till.</summary>
/// <remarks>
/// There is no session table: a user's still-unrevoked, unexpired and recently
/// issued refresh token for a terminal stands for that user's session there.
/// </remarks>
public static class TillSessions
{
    /// <summary>
    /// How recently a token must have been issued to still count as a live session.
    /// </summary>
    public static readonly TimeSpan RecentRotation = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Distinct user ids that currently hold a live session on the terminal.
    /// </summary>
    public static IQueryable<Guid> LiveUserIds(
        IQueryable<RefreshToken> tokens, Guid tenantId, Guid terminalId, DateTime nowUtc)
    {
        // A live token is both recently issued and still unexpired.
        var rotatedSince = nowUtc + AuthSessions.RefreshTokenLifetime - RecentRotation;
        // A token's issue time is recovered from its expiry, assuming every token lives exactly
        // AuthSessions.RefreshTokenLifetime. With lifetime L, a token issued 20 minutes ago
        // expires at now + L - 20 min, which is later than now + L - 30 min, so it counts. One
        // issued 40 minutes ago does not. Distinct collapses a user's several tokens into one id.
        return tokens
            .Where(t => t.TenantId == tenantId
                     && t.TerminalId == terminalId
                     && t.RevokedAt == null
                     && t.ExpiresAt > nowUtc
                     && t.ExpiresAt > rotatedSince)
            .Select(t => t.UserId)
            .Distinct();
    }
}
