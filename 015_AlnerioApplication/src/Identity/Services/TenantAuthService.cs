using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Identity.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Issues the tenant auth session tokens (short JWT + refresh) supporting profile
/// switching. In the terminal model the device assertion is gone (pairing → POST /terminal/bootstrap).
/// Token issuance is shared by three interactive paths: login
/// under a chosen/defaulted branch, explicit SwitchBranch, and refresh (which rotates BOTH access
/// and refresh, bound to the user's CURRENT profile branch — a branch change therefore lands on
/// the next refresh rather than via a push).
///
/// Shared multi-tenant branch access: each tenant has ONE role set and ONE permission set (tenant
/// roles are never branch-scoped — <c>BranchRole</c>/<c>BranchRolePermission</c> are deprecated).
/// What is per-branch is the user's access TO each branch (<c>UserBranch</c>) and which profile is
/// CURRENT; the access JWT carries only the current profile's branchId.
/// </summary>
public sealed class TenantAuthService
{
    private readonly ICatalogDbContext _catalogDb;
    private readonly IJwtTokenService _jwtTokenService;
    private readonly ITenantConnectionResolver _connectionResolver;
    private readonly ITenantDbContextFactory _tenantDbFactory;

    public TenantAuthService(
        ICatalogDbContext catalogDb,
        IJwtTokenService jwtTokenService,
        ITenantConnectionResolver connectionResolver,
        ITenantDbContextFactory tenantDbFactory)
    {
        _catalogDb = catalogDb;
        _jwtTokenService = jwtTokenService;
        _connectionResolver = connectionResolver;
        _tenantDbFactory = tenantDbFactory;
    }

    /// <summary>Sync the current profile's denormalized name (after a profile rename).</summary>
    public async Task SyncProfileNameAsync(
        Guid userId, Guid tenantId, string fullName, CancellationToken ct)
    {
        var cs = await _connectionResolver.ResolveAsync(tenantId, ct);
        await using var tenantDb = _tenantDbFactory.Create(cs);
        var profile = await tenantDb.UserProfiles.FirstOrDefaultAsync(p => p.Id == userId, ct);
        // A missing profile or an unchanged name returns without saving, so a repeated sync costs
        // only the read.
        if (profile is null || profile.FullName == fullName) return;
        profile.Rename(fullName);
        await tenantDb.SaveChangesAsync(ct);
    }

    public Task<AuthResponse> IssueTenantTokensAsync(
        UserIdentity user, Guid tenantId, CancellationToken ct,
        // Terminal context. null for a user session.
        Guid? terminalId = null, Guid? boundPrinterId = null)
        => IssueAsync(user, tenantId, rotating: null, ct, terminalId, boundPrinterId);

    public Task<AuthResponse> RotateSessionTokensAsync(
        UserIdentity user, RefreshToken session, string presentedHash, CancellationToken ct)
        => IssueAsync(user, session.TenantId, (session.Id, presentedHash), ct,
            terminalId: session.TerminalId, boundPrinterId: session.BoundPrinterId);

    private async Task<AuthResponse> IssueAsync(
        UserIdentity user, Guid tenantId,
        (Guid SessionId, string PresentedHash)? rotating, CancellationToken ct,
        Guid? terminalId, Guid? boundPrinterId)
    {
        var cs = await _connectionResolver.ResolveAsync(tenantId, ct);
        await using var tenantDb = _tenantDbFactory.Create(cs);

        // Terminal model: the branch is the device's — sale tokens come from
        // POST /terminal/bootstrap now, so the per-profile branch/role setup (UserBranch,
        // last-used, default-role override) is gone from this path.
        var profile = await tenantDb.UserProfiles.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == user.Id, ct);
        // Rejected before any terminal write or session change, so an inactive user leaves no side
        // effects.
        if (profile is null || !profile.IsActive)
            throw new UnauthorizedAccessException("User not active in this tenant.");

        var terminalRevoked = false;
        var terminalIsPrintHost = false;
        if (terminalId.HasValue)
        {
            var terminalRow = await tenantDb.Terminals
                .FirstOrDefaultAsync(t => t.Id == terminalId.Value, ct);
            // A missing or deactivated terminal does not fail the sign-in. The token is issued as
            // a plain user session with no terminal or printer claim, and TerminalRevoked tells
            // the client its binding is gone.
            if (terminalRow is null || !terminalRow.IsActive)
            {
                terminalRevoked = true;
                terminalId = null;
                boundPrinterId = null;
            }
            else if (terminalRow.Kind == "PrintHost")
            {
                // Hardening: an Android PrintHost session must never hold a sale-positive
                // terminal claim — its token is printer-scoped only (see TerminalBootstrapService
                // trust rationale). Should not occur via the UI (user sessions cannot bootstrap
                // PrintHost), but defend in depth, and surface the event.
                terminalIsPrintHost = true;
                // Both claims are cleared, so the session row and the JWT carry no terminal
                // binding, yet the terminal is still touched.
                terminalId = null;
                boundPrinterId = null;
                terminalRow.Touch();
                await tenantDb.SaveChangesAsync(ct);
            }
            else
            {
                // The printer comes from the terminal's current row and replaces any value passed
                // in. On rotation this picks up a re-bind made since the last refresh.
                boundPrinterId = terminalRow.BoundPrinterId;
                terminalRow.Touch();
                await tenantDb.SaveChangesAsync(ct);
            }
        }

        var refreshToken = _jwtTokenService.GenerateRefreshToken();
        var hashedToken = _jwtTokenService.HashRefreshToken(refreshToken);
        // One timestamp serves as the expiry cutoff for rotation and pruning, as CreatedAt, and as
        // the base for the new expiry, so all checks in this call agree.
        var now = DateTime.UtcNow;
        var refreshExpiresAt = now.Add(AuthSessions.RefreshTokenLifetime);

        Guid sessionId;
        if (rotating is { } r)
        {
            sessionId = r.SessionId;
            // Compare-and-swap on the presented hash. The row matches only while it still holds
            // that hash and is neither revoked nor expired, so of two concurrent refreshes with
            // the same token only one can update it. The other sees 0 rows, and an already-rotated
            // token can never be replayed.
            var rowsUpdated = await _catalogDb.RefreshTokens
                .Where(x => x.Id == sessionId && x.TokenHash == r.PresentedHash
                            && x.RevokedAt == null && x.ExpiresAt > now)
                .ExecuteUpdateAsync(set => set
                    .SetProperty(x => x.TokenHash, hashedToken)
                    .SetProperty(x => x.ExpiresAt, refreshExpiresAt)
                    // Refresh refreshes the binding from the terminal's CURRENT row (re-bind /
                    // identity moves land here).
                    .SetProperty(x => x.TerminalId, terminalId)
                    .SetProperty(x => x.BoundPrinterId, boundPrinterId), ct);
            // Zero rows covers every failure: an unknown session id, a hash already rotated away,
            // a revoked session or an expired one. None of these is told apart for the caller.
            if (rowsUpdated == 0)
                throw new UnauthorizedAccessException("Invalid or expired refresh token.");
        }
        else
        {
            // Pruning runs only for new sessions. A rotation keeps its row and so never changes
            // the count.
            sessionId = Guid.NewGuid();
            // Prune this user's sessions before adding: drop revoked/expired rows and
            // cap the total (incl. the new one). Bounds the append-only table; auth-side cost
            // only (no RLS concern).
            await PruneSessionsAsync(user.Id, tenantId, now, ct);
            // The raw refresh token is returned to the caller and only its hash is stored, so a
            // rotation must present the hash of that raw value.
            _catalogDb.RefreshTokens.Add(new RefreshToken
            {
                Id = sessionId,
                UserId = user.Id,
                TenantId = tenantId,
                TokenHash = hashedToken,
                ExpiresAt = refreshExpiresAt,
                CreatedAt = now,
                TerminalId = terminalId,
                BoundPrinterId = boundPrinterId
            });
            // The new row is saved before the access token is built, so the sessionId embedded in
            // the JWT always refers to a persisted session.
            await _catalogDb.SaveChangesAsync(ct);
        }

        var accessToken = _jwtTokenService.GenerateAccessToken(
            user.Id, tenantId, profile.BranchId, user.Email, user.FullName,
            terminalId, boundPrinterId, sessionId);
        var expiresAt = _jwtTokenService.GetAccessTokenExpiry();

        return new AuthResponse(
            accessToken, refreshToken, expiresAt,
            new UserDto(user.Id, user.Email, user.FullName, profile.IsActive, profile.BranchId),
            TerminalRevoked: terminalRevoked, TerminalIsPrintHost: terminalIsPrintHost);
    }

    /// <summary>Mark one session revoked (logout). Scoped to the owning user so a
    /// session id can't be killed cross-user. Already-revoked/unknown ids are a no-op.</summary>
    public async Task EndSessionAsync(Guid userId, Guid sessionId, CancellationToken ct)
    {
        // Revoking an already-revoked session matches no row, so calling this twice, or with
        // another user's session id, changes nothing.
        var now = DateTime.UtcNow;
        await _catalogDb.RefreshTokens
            .Where(x => x.Id == sessionId && x.UserId == userId && x.RevokedAt == null)
            .ExecuteUpdateAsync(set => set.SetProperty(x => x.RevokedAt, now), ct);
    }

    /// <summary>Per-user session hygiene. Delete rows that are revoked or expired
    /// (can never authenticate again), then enforce a per-(user, tenant) cap of 20 sessions by
    /// dropping the oldest. Called on every new token issuance, so the in-scope table can't
    /// grow without bound. Cost is on the auth path only — token validation is untouched.</summary>
    private async Task PruneSessionsAsync(Guid userId, Guid tenantId, DateTime now, CancellationToken ct)
    {
        // (1) revoked or past expiry — unusable regardless of any cap.
        await _catalogDb.RefreshTokens
            .Where(r => r.UserId == userId
                        && (r.RevokedAt != null || r.ExpiresAt <= now))
            .ExecuteDeleteAsync(ct);

        // (2) cap: keep the newest 19 — the new row about to be inserted
        // takes the last slot — and delete the rest by id. Two statements (no open cursor).
        var overflow = await _catalogDb.RefreshTokens
            .Where(r => r.UserId == userId && r.TenantId == tenantId)
            .OrderByDescending(r => r.ExpiresAt)
            .Skip(19)
            .Select(r => r.Id)
            .ToListAsync(ct);

        // Ordering by ExpiresAt counts a recently rotated session as newest, because rotation
        // resets its expiry to now plus the fixed lifetime. For example, with 25 live rows for
        // this user and tenant, the 6 with the earliest expiry are deleted, 19 remain, and the
        // insert brings the total to 20.
        if (overflow.Count > 0)
            await _catalogDb.RefreshTokens
                .Where(r => overflow.Contains(r.Id))
                .ExecuteDeleteAsync(ct);
    }
}
