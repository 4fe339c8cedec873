using System.Text.Json.Serialization;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// Revokes refresh tokens for the authenticated user and forgets the user's live sessions.
/// <para>
/// When <see cref="SessionId"/> is supplied only that session's refresh token is revoked.
/// With no session id every active refresh token the user holds is revoked.
/// </para>
/// </summary>
public record LogoutCommand : IRequest<string>, IAuditableCommand
{
    /// <summary>
    /// The refresh-token session to sign out of, or <c>null</c> to sign out of every one.
    /// </summary>
    [JsonIgnore]
    public Guid? SessionId { get; init; }
}

public class LogoutCommandHandler : IRequestHandler<LogoutCommand, string>
{
    private readonly ICatalogDbContext              _catalogDb;
    private readonly ICurrentTenantService          _tenant;
    private readonly ILogger<LogoutCommandHandler>  _logger;
    private readonly ISessionLiveness               _sessions;

    public LogoutCommandHandler(
        ICatalogDbContext              catalogDb,
        ICurrentTenantService          tenant,
        ILogger<LogoutCommandHandler>  logger,
        ISessionLiveness               sessions)
    {
        _catalogDb = catalogDb;
        _tenant    = tenant;
        _logger    = logger;
        _sessions  = sessions;
    }

    public async Task<string> Handle(LogoutCommand request, CancellationToken ct)
    {
        var sessionId = request.SessionId;

        // Only the current user's unrevoked tokens in the current tenant match; a supplied session
        // id narrows that to one token, and an unknown one matches nothing.
        var tokens = await _catalogDb.RefreshTokens
            .Where(t => t.UserId == _tenant.UserId
                     && t.TenantId == _tenant.TenantId
                     && t.RevokedAt == null
                     && (sessionId == null || t.Id == sessionId))
            .ToListAsync(ct);

        // Revoking an already empty list is allowed, so logging out twice still succeeds and
        // reports zero revoked tokens.
        foreach (var token in tokens)
            token.RevokedAt = DateTime.UtcNow;

        // Revocations are saved before the live sessions are forgotten; if the save fails, the
        // in-memory state is left untouched.
        await _catalogDb.SaveChangesAsync(ct);

        // All of the user's live sessions are forgotten even when only one refresh token was
        // revoked.
        _sessions.ForgetUser(_tenant.UserId);

        _logger.LogInformation(
            "User {UserId} logged out session {SessionId}, revoked {Count} refresh token(s)",
            _tenant.UserId, sessionId, tokens.Count);

        return "Logged out successfully.";
    }
}
