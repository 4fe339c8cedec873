/*
 * Works out the shell policy for a terminal (terminal id, whether fullscreen is forced, and
 * whether the user may close the app) from the current tenant session, optionally checked against
 * a terminal registration token. A signed-in session with no token uses its own bound terminal.
 * With a token, the token must validate for the session's tenant and a user must be signed in. The
 * token's terminal is then used if the session is unbound, or must equal the bound terminal. Every
 * returned DTO takes CanClose from the "pos:close_application" permission.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Queries;

public sealed class GetTerminalShellPolicyQueryHandler : IRequestHandler<GetTerminalShellPolicyQuery, TerminalShellPolicyDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IJwtTokenService _tokens;

    public GetTerminalShellPolicyQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, IJwtTokenService tokens)
    {
        _tenant = tenant;
        _db = db;
        _tokens = tokens;
    }

    public async Task<TerminalShellPolicyDto> Handle(GetTerminalShellPolicyQuery request, CancellationToken ct)
    {
        // Signed-in session without a registration token: use the session's own terminal.
        if (string.IsNullOrWhiteSpace(request.RegistrationToken) && _tenant.UserId != Guid.Empty)
        {
            if (_tenant.TerminalId is null)
            {
                // A signed-in session with no bound terminal is not an error: it gets Guid.Empty
                // and no forced fullscreen.
                return new TerminalShellPolicyDto(Guid.Empty, false, CanClose: _tenant.HasPermission("pos:close_application"));
            }

            // The filter on tenant and IsActive means an inactive terminal, or one from another
            // tenant, throws Forbidden instead of returning a policy.
            var terminal = await _db.Terminals.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == _tenant.TerminalId && t.TenantId == _tenant.TenantId && t.IsActive, ct)
                ?? throw new ForbiddenException("An active paired terminal session is required.");
            return new TerminalShellPolicyDto(terminal.Id, terminal.ForceFullscreen, CanClose: _tenant.HasPermission("pos:close_application"));
        }

        // This is reached when a token is given, or when no user is signed in. An anonymous
        // session (UserId is Guid.Empty) is rejected here even if its token is valid.
        if (!_tokens.TryValidateTerminalRegistrationToken(request.RegistrationToken, out var tokenTenantId, out var tokenTerminalId)
            || tokenTenantId != _tenant.TenantId
            || _tenant.UserId == Guid.Empty)
        {
            throw new ForbiddenException("The session must belong to this terminal.");
        }

        if (_tenant.TerminalId is null)
        {
            // Session not bound to a terminal yet: use the terminal named by the registration token.
            var pending = await _db.Terminals.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == tokenTerminalId && t.TenantId == _tenant.TenantId, ct);
            // A missing or inactive terminal gives false rather than an error. The token's
            // terminal id is still returned even when no row matches.
            var pendingForceFullscreen = pending is not null && pending.IsActive && pending.ForceFullscreen;
            return new TerminalShellPolicyDto(tokenTerminalId, pendingForceFullscreen, CanClose: _tenant.HasPermission("pos:close_application"));
        }

        // A bound session may only query the policy of its own terminal.
        if (tokenTerminalId != _tenant.TerminalId)
        {
            throw new ForbiddenException("The session must belong to this terminal.");
        }

        var pairedTerminal = await _db.Terminals.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == _tenant.TerminalId && t.TenantId == _tenant.TenantId && t.IsActive, ct)
            ?? throw new ForbiddenException("An active paired terminal session is required.");
        return new TerminalShellPolicyDto(pairedTerminal.Id, pairedTerminal.ForceFullscreen, CanClose: _tenant.HasPermission("pos:close_application"));
    }
}
