namespace Alnerio.Application.Common.Interfaces;

/// <summary>
/// Live-session re-check for API-key authentication.
///
/// <para>
/// <see cref="ForgetUser"/> lets callers invalidate any per-user cached
/// liveness state.
/// </para>
/// </summary>
public interface ISessionLiveness
{
    /// <summary>
    /// Returning false rejects the API-key request even though the key itself is valid.
    /// </summary>
    Task<bool> IsLiveAsync(Guid sessionId, Guid userId, CancellationToken ct);

    /// <summary>
    /// Synchronous and returns nothing, so implementations must drop cached state without awaiting
    /// storage.
    /// </summary>
    void ForgetUser(Guid userId);

    /// <summary>
    /// Cache window for liveness lookups (30 seconds).
    /// </summary>
    static TimeSpan CacheFor => TimeSpan.FromSeconds(30);
}
