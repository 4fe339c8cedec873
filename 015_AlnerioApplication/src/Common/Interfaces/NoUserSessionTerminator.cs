namespace Alnerio.Application.Common.Interfaces;

/// <summary>
/// No-op <see cref="IUserSessionTerminator"/>.
/// </summary>
public sealed class NoUserSessionTerminator : IUserSessionTerminator
{
    /// <summary>
    /// Ends nothing, so any other session for the user stays usable under this default.
    /// </summary>
    public void EndLiveSessions(Guid tenantId, Guid userId) { }
}
