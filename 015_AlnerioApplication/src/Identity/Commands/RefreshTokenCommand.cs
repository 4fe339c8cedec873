/*
 * Turns a presented refresh token into a new auth response. The handler hashes the raw token,
 * finds a stored record with that hash that is neither revoked nor expired, loads the owning user,
 * and hands both to the tenant auth service for rotation and token issuance. A missing record or
 * an inactive user ends in UnauthorizedAccessException before rotation is reached. The validator
 * only rejects an empty token string.
 */
namespace Alnerio.Application.Identity.Commands;

using FluentValidation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Identity.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

/// <summary>
/// Exchanges a valid (non-revoked, non-expired) refresh token for a new
/// short-lived access token. Anonymous operation — caller has no access
/// token yet by definition.
/// </summary>
public record RefreshTokenCommand(string RefreshToken)
    : IRequest<AuthResponse>, IAnonymousRequest, IAuditableCommand;

public class RefreshTokenCommandHandler
    : IRequestHandler<RefreshTokenCommand, AuthResponse>
{
    private readonly ICatalogDbContext catalogDb;
    private readonly IJwtTokenService jwtTokenService;
    private readonly TenantAuthService tenantAuthService;
    private readonly ILogger<RefreshTokenCommandHandler> logger;

    public RefreshTokenCommandHandler(
        ICatalogDbContext catalogDb,
        IJwtTokenService jwtTokenService,
        TenantAuthService tenantAuthService,
        ILogger<RefreshTokenCommandHandler> logger)
    {
        this.catalogDb = catalogDb;
        this.jwtTokenService = jwtTokenService;
        this.tenantAuthService = tenantAuthService;
        this.logger = logger;
    }

    public async Task<AuthResponse> Handle(
        RefreshTokenCommand request,
        CancellationToken ct)
    {
        logger.LogInformation("Token refresh attempt");

        // The query matches on TokenHash, so the raw token is hashed first and the lookup compares
        // hash to hash; the same input must hash to the same value for a match.
        var hashedToken = this.jwtTokenService.HashRefreshToken(request.RefreshToken);

        // AsNoTracking returns a detached record. The expiry test is strict, so a token whose
        // ExpiresAt equals the current UTC time is already rejected.
        var tokenRecord = await catalogDb.RefreshTokens
            .AsNoTracking()
            .FirstOrDefaultAsync(
                r => r.TokenHash == hashedToken
                     && r.RevokedAt == null
                     && r.ExpiresAt > DateTime.UtcNow,
                ct);

        // A wrong, revoked or expired token all give the same message, so the caller cannot tell
        // which condition failed.
        if (tokenRecord is null)
            throw new UnauthorizedAccessException("Invalid or expired refresh token.");

        var user = await catalogDb.Users
            .FirstOrDefaultAsync(u => u.Id == tokenRecord.UserId, ct);

        // Checked after the token lookup, so a still-valid token belonging to a disabled account
        // is refused. The user is loaded tracked, unlike the token record.
        if (user is null || !user.IsActive)
            throw new UnauthorizedAccessException("User not found or disabled.");

        // Rotate (revoke + issue a new stored + new transport token pair) and
        // mint a fresh access token, preserving the session's terminal binding.
        var response = await this.tenantAuthService.RotateSessionTokensAsync(
            user, tokenRecord, hashedToken, ct);

        logger.LogInformation(
            "Token refreshed successfully for user {UserId} tenant {TenantId} terminal {TerminalId}",
            user.Id, tokenRecord.TenantId, tokenRecord.TerminalId);

        return response;
    }
}

public class RefreshTokenCommandValidator : AbstractValidator<RefreshTokenCommand>
{
    public RefreshTokenCommandValidator()
    {
        RuleFor(x => x.RefreshToken)
            .NotEmpty().WithMessage("Refresh token is required.");
    }
}
