namespace Alnerio.Application.Common.Interfaces;

/// <summary>
/// No-op default <see cref="ISessionLiveness"/>: every sessionId is
/// considered live.
/// </summary>
public sealed class AlwaysLiveSessions : ISessionLiveness
{
    /// <summary>
    /// Always true, so revoking a session has no effect on API-key requests while this default is
    /// registered.
    /// </summary>
    public Task<bool> IsLiveAsync(Guid sessionId, Guid userId, CancellationToken ct)
        => Task.FromResult(true);

    /// <summary>
    /// Nothing is cached, so there is nothing to forget.
    /// </summary>
    public void ForgetUser(Guid userId) { }
}
