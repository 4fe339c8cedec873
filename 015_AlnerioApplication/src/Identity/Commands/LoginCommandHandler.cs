using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Enums;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Commands;

public class LoginCommandHandler : IRequestHandler<LoginCommand, LoginResponse>
{
    private readonly ICatalogDbContext _catalogDb;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IJwtTokenService _jwtTokenService;
    private readonly TenantAuthService _tenantAuthService;
    private readonly ILogger<LoginCommandHandler> _logger;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Minimum wall-clock time a login FAILURE takes, on every failure path. A successful login pays
    /// for token issuing that a non-existent or locked account doesn't, so without this floor that gap
    /// is a timing oracle for account enumeration. Padding the failure paths up to the same floor
    /// collapses them into one observable latency. Success is deliberately not padded.
    /// </summary>
    public static readonly TimeSpan FailureFloor = TimeSpan.FromMilliseconds(400);

    public LoginCommandHandler(ICatalogDbContext catalogDb, IPasswordHasher passwordHasher,
        IJwtTokenService jwtTokenService, TenantAuthService tenantAuthService,
        ILogger<LoginCommandHandler> logger, TimeProvider? clock = null)
    {
        _catalogDb = catalogDb;
        _passwordHasher = passwordHasher;
        _jwtTokenService = jwtTokenService;
        _tenantAuthService = tenantAuthService;
        _logger = logger;
        // Real wall clock by default; a fake TimeProvider moves the stopwatch the floor reads.
        _clock = clock ?? TimeProvider.System;
    }

    public async Task<LoginResponse> Handle(LoginCommand request, CancellationToken ct)
    {
        // Start the floor clock before anything else.
        var started = _clock.GetTimestamp();

        var email = request.Email.Trim().ToLowerInvariant();
        _logger.LogInformation("Login attempt for {Email}", email);

        var user = await _catalogDb.Users
            .FirstOrDefaultAsync(u => u.Email == email, ct);

        // One instant serves both the lockout check and the new LockoutEnd, so both compare
        // against the same time.
        var now   = DateTime.UtcNow;

        if (user is null)
        {
            // A verify against a dummy hash makes this path do the same hashing work as the real
            // paths below, so an unknown email doesn't return faster than a wrong password. The floor
            // then pads every failure path out to FailureFloor.
            _passwordHasher.Verify(DummyHash(_passwordHasher), request.Password);
            throw await RefuseAfterFloorAsync(started, ct);
        }

        // Locked account: reject without changing the failure counter.
        if (user.LockoutEnd is { } lockoutEnd && lockoutEnd > now)
        {
            // Verify the real hash anyway, so a locked account costs the same work as a wrong guess.
            _passwordHasher.Verify(user.PasswordHash, request.Password);
            _logger.LogInformation("Login refused for {Email}: the account is locked until {LockoutEnd:O}", email, user.LockoutEnd);
            throw await RefuseAfterFloorAsync(started, ct);
        }
        else if (user.LockoutEnd is not null) // expired on its own: a clean slate
        {
            // These changes are saved only by a later SaveChangesAsync call; if the password is
            // wrong, the failure path saves them together with the new count of 1.
            user.FailedLoginCount = 0;
            user.LockoutEnd = null;
        }

        if (!_passwordHasher.Verify(user.PasswordHash, request.Password))
        {
            user.FailedLoginCount++;
            // The fifth consecutive failure sets a 15-minute lockout. Each further failure after
            // expiry restarts from zero, because the expired branch above cleared the count.
            if (user.FailedLoginCount >= 5)
            {
                user.LockoutEnd = now.AddMinutes(15);
                _logger.LogWarning("User {Email} locked out after {Count} failed attempts", email, user.FailedLoginCount);
            }
            // Saved before the floor wait, so the incremented count persists even if the delay is
            // cancelled.
            await _catalogDb.SaveChangesAsync(ct);
            throw await RefuseAfterFloorAsync(started, ct);
        }

        // Checked only after the password verifies, so a disabled account is reported as disabled
        // only to someone who knows its password. This throw is not padded to FailureFloor.
        if (!user.IsActive)
            throw new DomainException("ACCOUNT_DISABLED", "Account is disabled.");

        user.FailedLoginCount = 0;
        user.LockoutEnd = null;

        // Only memberships in Active tenants count; a user whose every tenant is inactive is
        // refused below even with a correct password.
        var memberships = await _catalogDb.TenantUsers
            .Join(_catalogDb.Tenants,
                tu => tu.TenantId,
                t => t.Id,
                (tu, t) => new { tu, t })
            .Where(x => x.tu.UserId == user.Id && x.t.Status == TenantStatus.Active)
            .Select(x => new TenantListItem(x.t.Id, x.t.Name, x.tu.Role.ToString(), x.tu.IsDefaultTenant))
            .ToListAsync(ct);

        if (memberships.Count == 0)
            throw new DomainException("NO_ACTIVE_TENANTS", "No active tenants found.");

        // Persist lockout counter / clear.
        await _catalogDb.SaveChangesAsync(ct);

        // If the caller carried a valid terminal-registration token across login, only honour the
        // terminal claims when that token's tenant matches the resolved auto-select tenant -- otherwise
        // a token for tenant A could ride a login into tenant B and mis-bind the new session. A token
        // for a different tenant is dropped (contributes no terminal claims) rather than failing the
        // login, so the user still lands signed in; their device just re-registers.
        var tokenClaims = TryExtractTerminalClaims(request.TerminalRegistrationToken);
        // A token that was supplied but failed validation counts as rejected up front, so the
        // response can flag TerminalRevoked even though no claims are carried.
        var terminalRejected = !string.IsNullOrWhiteSpace(request.TerminalRegistrationToken)
                               && tokenClaims.TerminalId is null;

        if (memberships.Count == 1)
        {
            Guid? terminalId = null, terminalUserId = null;
            // Terminal claims are kept only when the token's tenant equals the single resolved
            // tenant; a mismatch drops them and flags the response.
            if (tokenClaims.TerminalId is not null && tokenClaims.TenantId == memberships[0].Id)
            {
                terminalId = tokenClaims.TerminalId;
                terminalUserId = tokenClaims.TerminalUserId;
            }
            else if (tokenClaims.TerminalId is not null)
            {
                terminalRejected = true;
                _logger.LogWarning("Terminal registration token is for tenant {TokenTenantId} but user {UserId} is logging into tenant {UserTenantId}; dropping terminal claims",
                    tokenClaims.TenantId, user.Id, memberships[0].Id);
            }

            var authResponse = await _tenantAuthService.IssueTenantTokensAsync(user, memberships[0].Id, ct,
                terminalId, terminalUserId);
            if (terminalRejected)
                authResponse = authResponse with { TerminalRevoked = true };
            _logger.LogInformation("User {UserId} logged in (tenant {TenantId}, terminal {TerminalId})", user.Id, memberships[0].Id, terminalId);
            return new LoginResponse(false, authResponse, null);
        }

        // With two or more tenants no session tokens are issued and the terminal token is not
        // used; the selection token lists only the active tenant ids.
        var selectionToken = _jwtTokenService.GenerateSelectionToken(user.Id, memberships.Select(t => t.Id).ToList());
        _logger.LogInformation("User {UserId} requires tenant selection ({Count} tenants)", user.Id, memberships.Count);

        return new LoginResponse(true, null, new TenantSelectionResponse(selectionToken, memberships));
    }

    /// <summary>
    /// Returns once at least <see cref="FailureFloor"/> has elapsed since <paramref name="started"/>, then
    /// hands back an invalid-credentials exception. <c>throw await ...</c>, so the floored throw stays a
    /// throw. The floor exists to equalise the caller's observed latency.
    /// </summary>
    private async Task<DomainException> RefuseAfterFloorAsync(long started, CancellationToken ct)
    {
        // Elapsed time comes from the same clock as started. If the work already exceeded
        // FailureFloor, remaining is zero or negative and no delay runs.
        var remaining = FailureFloor - _clock.GetElapsedTime(started);
        if (remaining > TimeSpan.Zero)
        {
            // Cancellation during the wait throws before any invalid-credentials exception is
            // returned.
            await Task.Delay(remaining, _clock, ct);
        }

        return InvalidCredentials();
    }

    private static DomainException InvalidCredentials()
        => new("INVALID_CREDENTIALS", "Invalid email or password.");

    /// <summary>
    /// A throwaway hash for verifying against when no real hash is available (unknown email), so that
    /// path still pays for one hash verify. Memoised, so only the first call pays for hashing it.
    /// The probe bytes are random only so the hash doesn't encode a known plaintext; its result is never used.
    /// </summary>
    /// <remarks>
    /// Concurrency note: the check-then-assign below has no lock, so concurrent first-callers may each run
    /// <c>Hash()</c> once. That's benign: every result is a valid hash of a throwaway probe, so whichever
    /// one is published last simply wins.
    /// </remarks>
    private static string? _dummyHash;
    private static string DummyHash(IPasswordHasher hasher)
        => _dummyHash ??= hasher.Hash(Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(18)));

    private (Guid? TerminalId, Guid? TerminalUserId, Guid? TenantId) TryExtractTerminalClaims(string? token)
    {
        // No token is not a rejection; the caller treats only a non-blank token that fails
        // validation as rejected.
        if (string.IsNullOrWhiteSpace(token)) return (null, null, null);
        try
        {
            var (tenantId, terminalId, terminalUserId) = _jwtTokenService.ValidateTerminalRegistrationToken(token);
            return (terminalId, terminalUserId, tenantId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Invalid terminal registration token on login, ignoring");
            return (null, null, null);
        }
    }
}
