using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Devices.Commands;

/// <summary>
/// Exchanges a terminal's long-lived registration token for a short-lived Devices-host token,
/// bound to the (tenant, terminal) the registration token names.
///
/// Anonymous — the host app calls this with no JWT. The registration token is the whole
/// credential for this one endpoint.
///
/// It checks the terminal is still active before minting: a terminal revoked in Salon Settings
/// (Terminal.IsActive = false) must not be able to mint a fresh Devices token and carry on.
/// </summary>
public class IssueHostTokenCommandHandler
    : IRequestHandler<IssueHostTokenCommand, HostTokenDto>
{
    private readonly IJwtTokenService _jwtTokenService;
    private readonly ITenantConnectionResolver _connectionResolver;
    private readonly ITenantDbContextFactory _dbFactory;
    private readonly ILogger<IssueHostTokenCommandHandler> _logger;

    public IssueHostTokenCommandHandler(
        IJwtTokenService jwtTokenService,
        ITenantConnectionResolver connectionResolver,
        ITenantDbContextFactory dbFactory,
        ILogger<IssueHostTokenCommandHandler> logger)
    {
        _jwtTokenService = jwtTokenService;
        _connectionResolver = connectionResolver;
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<HostTokenDto> Handle(
        IssueHostTokenCommand request, CancellationToken ct)
    {
        // Validate the registration token; it names the tenant and the terminal.
        if (!_jwtTokenService.TryValidateTerminalRegistrationToken(
                request.RegistrationToken ?? string.Empty,
                out var tenantId, out var terminalId))
        {
            // Nothing from the token can be trusted here, so the log names no tenant or terminal.
            _logger.LogWarning("Host token exchange refused: invalid registration token");
            throw new DomainException(
                "INVALID_REGISTRATION_TOKEN",
                "The terminal registration token is not valid.");
        }

        // Resolve the terminal so the host-token claims can name its branch, and so a terminal
        // that has been revoked cannot get a fresh host token.
        var connectionString = await _connectionResolver.ResolveAsync(tenantId, ct);
        var db = _dbFactory.Create(connectionString);

        Terminal? terminal;
        try
        {
            terminal = await db.Terminals
                .FirstOrDefaultAsync(t => t.Id == terminalId && t.TenantId == tenantId, ct);

            // A missing terminal and a deactivated one get the same refusal, so the caller cannot
            // tell which tenant rows exist.
            if (terminal is null || !terminal.IsActive)
            {
                throw new DomainException(
                    "TERMINAL_REVOKED",
                    "This terminal has been revoked; its print host may not connect.");
            }

            // A successful exchange is the Devices host connecting again, so record it.
            terminal.Touch();
            // The touch is saved before the token is minted; if the save throws, no token is
            // issued.
            await db.SaveChangesAsync(ct);

            // The branch comes from the stored terminal, not from the registration token, so a
            // terminal moved to another branch gets claims for its current branch.
            var (token, expiresAt) = _jwtTokenService.GenerateDeviceHostToken(
                tenantId, terminal.Id, terminal.BranchId);

            _logger.LogInformation(
                "Host token issued for terminal {TerminalId} ({Name})", terminal.Id, terminal.Name);

            return new HostTokenDto(
                token, expiresAt, tenantId, terminal.Id, terminal.BranchId, terminal.Name);
        }
        finally
        {
            // The factory's context type is not known here, so disposal prefers the async path and
            // falls back to the sync one.
            if (db is IAsyncDisposable asyncDisposable)
                await asyncDisposable.DisposeAsync();
            else if (db is IDisposable disposable)
                disposable.Dispose();
        }
    }
}
