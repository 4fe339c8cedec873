namespace Alnerio.Application.Common.Interfaces;

/// <summary>Ends a user's live sessions (forced sign-out).</summary>
public interface IUserSessionTerminator
{
    void EndLiveSessions(Guid tenantId, Guid userId);
}
