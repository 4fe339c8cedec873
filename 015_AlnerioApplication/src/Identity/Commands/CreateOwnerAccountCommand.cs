using System.ComponentModel.DataAnnotations;
using FluentValidation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Application.Identity.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// First-run ownership claim. Anonymous.
/// </summary>
/// <remarks>
/// Calls <see cref="ITrialLifecycle.OnOwnerSetupCompleted"/> once the owner is
/// claimed, then issues tokens inline.
/// </remarks>
/// <param name="TerminalRegistrationToken">
/// Short-lived token returned by POST /terminal/pair before the owner account
/// existed. When present and valid for the owner's tenant, the handler links
/// the terminal when issuing tokens; an expired/invalid token marks the
/// terminal as revoked in the response but never blocks the account creation.
/// </param>
public record CreateOwnerAccountCommand(
    string Email,
    string Password,
    string? FullName,
    string? TerminalRegistrationToken = null) : IRequest<AuthResponse>, IAnonymousRequest, IAuditableCommand;

/// <summary>
/// Only email and password are checked here; FullName may be null and defaults to "Owner" in the
/// handler, and the terminal token is checked later without ever failing the command.
/// </summary>
public sealed class CreateOwnerAccountCommandValidator : AbstractValidator<CreateOwnerAccountCommand>
{
    public CreateOwnerAccountCommandValidator()
    {
        RuleFor(x => x.Email)
            .NotEmpty().WithMessage("Email is required.")
            .EmailAddress().WithMessage("A valid email is required.");

        // A password needs at least 8 characters including one digit, so "password1" passes and
        // "password" fails.
        RuleFor(x => x.Password)
            .NotEmpty().WithMessage("Password is required.")
            .MinimumLength(8).WithMessage("Password must be at least 8 characters.")
            .Matches(@"\d").WithMessage("Password must contain at least one digit.");
    }
}

public sealed class CreateOwnerAccountCommandHandler : IRequestHandler<CreateOwnerAccountCommand, AuthResponse>
{
    private readonly ICatalogDbContext _catalogDb;
    private readonly IPasswordHasher _passwordHasher;
    private readonly TenantAuthService _tenantAuthService;
    private readonly ITrialLifecycle _trialLifecycle;
    private readonly IJwtTokenService _tokens;

    public CreateOwnerAccountCommandHandler(
        ICatalogDbContext catalogDb,
        IPasswordHasher passwordHasher,
        TenantAuthService tenantAuthService,
        ITrialLifecycle trialLifecycle,
        IJwtTokenService tokens)
    {
        _catalogDb = catalogDb;
        _passwordHasher = passwordHasher;
        _tenantAuthService = tenantAuthService;
        _trialLifecycle = trialLifecycle;
        _tokens = tokens;
    }

    public async Task<AuthResponse> Handle(CreateOwnerAccountCommand request, CancellationToken ct)
    {
        var hashedPassword = _passwordHasher.Hash(request.Password);
        // Only the plain password is hashed before the claim, so the stored credential is never
        // the raw value.
        var owner = await OwnerOnboarding.ClaimAsync(
            _catalogDb, request.Email, hashedPassword, request.FullName ?? "Owner",
            DateTime.UtcNow, ct);

        // The trial hook fires after the claim returns, so it never runs for a claim that threw.
        _trialLifecycle.OnOwnerSetupCompleted();

        // FirstAsync throws if the new owner has no default tenant membership, which stops the
        // request before any tokens are issued.
        var tenantId = await _catalogDb.TenantUsers
            .Where(tu => tu.UserId == owner.Id && tu.IsDefaultTenant)
            .Select(tu => tu.TenantId).FirstAsync(ct);
        await _tenantAuthService.SyncProfileNameAsync(owner.Id, tenantId, owner.FullName, ct);

        // Terminal-pairing claim: a valid token for this tenant links the
        // terminal; an expired/invalid token only flags the response.
        Guid? linkedTerminal = null;
        var tokenInvalid = false;
        // A missing or whitespace token leaves both linkedTerminal and tokenInvalid at their
        // defaults, so the response is not flagged.
        if (!string.IsNullOrWhiteSpace(request.TerminalRegistrationToken))
        {
            // A signature-valid token for a different tenant is treated the same as an invalid
            // one, so a kiosk cannot be linked across tenants.
            if (_tokens.TryValidateTerminalRegistrationToken(
                    request.TerminalRegistrationToken, out var tokenTenant, out var terminalId)
                && tokenTenant == tenantId)
            {
                linkedTerminal = terminalId;
            }
            else
            {
                tokenInvalid = true;
            }
        }

        var auth = await _tenantAuthService.IssueTenantTokensAsync(owner, tenantId, ct, terminalId: linkedTerminal);
        // The record is copied with TerminalRevoked set, so the account stays created and signed
        // in even when pairing fails.
        return tokenInvalid ? auth with { TerminalRevoked = true } : auth;
    }
}
