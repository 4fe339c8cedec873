using System.Collections.Concurrent;
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Api.Security;

/// <summary>
/// A sign-in session is live while its refresh-token row (the session id is the row's id) belongs to the user,
/// is not revoked and has not expired. Answers are cached for <see cref="ISessionLiveness.CacheFor"/>;
/// <see cref="ForgetUser"/> drops the user's cached answers, so a sign-out or deactivation is seen at once.
/// </summary>
public sealed class CatalogSessionLiveness : ISessionLiveness
{
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<Guid, (Guid UserId, bool Live, DateTime Until)> _cache = new();

    public CatalogSessionLiveness(IServiceScopeFactory scopes, TimeProvider time)
    {
        _scopes = scopes;
        _time = time;
    }

    public async Task<bool> IsLiveAsync(Guid sessionId, Guid userId, CancellationToken ct)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        if (_cache.TryGetValue(sessionId, out var cached) && cached.UserId == userId && cached.Until > now)
            return cached.Live;

        using var scope = _scopes.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<ICatalogDbContext>();
        var live = await catalog.RefreshTokens.AsNoTracking()
            .AnyAsync(t => t.Id == sessionId && t.UserId == userId && t.RevokedAt == null && t.ExpiresAt > now, ct);
        _cache[sessionId] = (userId, live, now.Add(ISessionLiveness.CacheFor));
        return live;
    }

    public void ForgetUser(Guid userId)
    {
        foreach (var entry in _cache)
        {
            if (entry.Value.UserId == userId)
                _cache.TryRemove(entry.Key, out _);
        }
    }
}
