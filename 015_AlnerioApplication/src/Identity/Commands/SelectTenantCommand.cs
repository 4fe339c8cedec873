using System.Text.Json.Serialization;
using FluentValidation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// Mints concrete tenant-authenticated tokens from a signed selection token issued
/// by the login flow. The selection token attests both the user id and the set of
/// tenants the user belongs to — so the client never gets to forge its own claim
/// of tenant membership.
/// </summary>
public record SelectTenantCommand(Guid TenantId, string SelectionToken) : IRequest<AuthResponse>, IAnonymousRequest, IAuditableCommand
{
    /// <summary>
    /// Not bound from the request body; only code outside this record can supply it. When set, the
    /// handler ends that login after the new tokens are issued.
    /// </summary>
    [JsonIgnore]
    public Guid? SessionId { get; init; }
}

public class SelectTenantCommandHandler : IRequestHandler<SelectTenantCommand, AuthResponse>
{
    private readonly ICatalogDbContext _catalogDb;
    private readonly IJwtTokenService _jwtTokenService;
    private readonly TenantAuthService _tenantAuthService;
    private readonly ILogger<SelectTenantCommandHandler> _logger;

    public SelectTenantCommandHandler(
        ICatalogDbContext catalogDb,
        IJwtTokenService jwtTokenService,
        TenantAuthService tenantAuthService,
        ILogger<SelectTenantCommandHandler> logger)
    {
        _catalogDb = catalogDb;
        _jwtTokenService = jwtTokenService;
        _tenantAuthService = tenantAuthService;
        _logger = logger;
    }

    public async Task<AuthResponse> Handle(SelectTenantCommand request, CancellationToken ct)
    {
        // Both the user id and the allowed tenants come from the signed token, so the request can
        // only name a tenant from that list.
        var (userId, allowedIds) = _jwtTokenService.ValidateSelectionToken(request.SelectionToken);
        if (!allowedIds.Contains(request.TenantId))
            throw new UnauthorizedAccessException("Tenant not in allowed list.");

        // The token may have been issued before the user was disabled, so the stored user is
        // checked again.
        var user = await _catalogDb.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user == null || !user.IsActive)
            throw new UnauthorizedAccessException("User not found or disabled.");

        // Tokens are issued before the old session is ended, so a failure here leaves the previous
        // login intact.
        var response = await _tenantAuthService.IssueTenantTokensAsync(user, request.TenantId, ct);

        // Picking a different tenant from the selection screen ends the previous login.
        if (request.SessionId is { } sessionId)
            await _tenantAuthService.EndSessionAsync(userId, sessionId, ct);

        _logger.LogInformation("User {UserId} selected tenant {TenantId}", userId, request.TenantId);
        return response;
    }
}

public class SelectTenantCommandValidator : AbstractValidator<SelectTenantCommand>
{
    public SelectTenantCommandValidator()
    {
        // An empty Guid is rejected here so it never reaches the allowed-list check.
        RuleFor(x => x.TenantId).NotEmpty().WithMessage("Tenant ID is required.");
        RuleFor(x => x.SelectionToken).NotEmpty().WithMessage("Selection token is required.");
    }
}
