/*
 * Moves an already signed-in user to another tenant they belong to. The user id comes from the
 * current tenant service, membership is checked against the catalog's TenantUsers rows, and the
 * user is reloaded so missing or inactive accounts are refused. TenantAuthService then issues
 * tokens for the new tenant. Only after that does the handler call ForgetUser and, when a
 * SessionId is set, end that session, so a failure while issuing tokens leaves the current login
 * in place.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

public record SwitchTenantCommand(Guid TenantId) : IRequest<AuthResponse>, IAuditableCommand
{
    /// <summary>
    /// Excluded from JSON, so a client cannot send it in the body; it stays null unless code sets
    /// it through init, and only then is a session ended.
    /// </summary>
    [JsonIgnore]
    public Guid? SessionId { get; init; }
}

public class SwitchTenantCommandHandler : IRequestHandler<SwitchTenantCommand, AuthResponse>
{
    private readonly ICatalogDbContext _catalogDb;
    private readonly ICurrentTenantService _currentTenant;
    private readonly TenantAuthService _tenantAuthService;
    private readonly ILogger<SwitchTenantCommandHandler> _logger;
    private readonly ISessionLiveness _sessions;

    public SwitchTenantCommandHandler(
        ICatalogDbContext catalogDb,
        ICurrentTenantService currentTenant,
        TenantAuthService tenantAuthService,
        ILogger<SwitchTenantCommandHandler> logger,
        ISessionLiveness sessions)
    {
        _catalogDb = catalogDb;
        _currentTenant = currentTenant;
        _tenantAuthService = tenantAuthService;
        _logger = logger;
        _sessions = sessions;
    }

    public async Task<AuthResponse> Handle(SwitchTenantCommand request, CancellationToken ct)
    {
        var userId = _currentTenant.UserId;

        // The user must already belong to the requested tenant
        var hasAccess = await _catalogDb.TenantUsers
            .AnyAsync(tu => tu.UserId == userId && tu.TenantId == request.TenantId, ct);

        // An empty or unknown tenant id also lands here, because no TenantUsers row can match it.
        if (!hasAccess)
            throw new UnauthorizedAccessException("User does not have access to this tenant.");

        // Membership alone is not enough: a disabled account is refused even if its tenant link
        // still exists.
        var user = await _catalogDb.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user == null || !user.IsActive)
            throw new UnauthorizedAccessException("User not found or disabled.");

        var response = await _tenantAuthService.IssueTenantTokensAsync(user, request.TenantId, ct);

        // Every open connection still carries the previous tenant in its claims.
        _sessions.ForgetUser(userId);

        // Switching tenants from inside one login ends that login; this is where
        // a concurrent-session conflict gets resolved.
        if (request.SessionId is { } sessionId)
            await _tenantAuthService.EndSessionAsync(userId, sessionId, ct);

        _logger.LogInformation("User {UserId} switched to tenant {TenantId}", userId, request.TenantId);
        return response;
    }
}
