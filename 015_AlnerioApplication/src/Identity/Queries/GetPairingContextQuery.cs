using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Identity.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Queries;

/// <summary>
/// Tenant +  default branch the device pairs to. Runtime Device API (ADR-0009).
/// </summary>
public record PairingContextDto(Guid TenantId, Guid BranchId);

/// <summary>
/// Resolves the single Active tenant + its default active branch so the
/// gateway can be paired with ZERO manual input
/// (non-negotiable). <c>IAnonymousRequest</c>: the operator has no session yet.
/// </summary>
public record GetPairingContextQuery : IRequest<PairingContextDto>, IAnonymousRequest;

/// <summary>
/// The handler's response type is nullable while the query declares a non-null result, so callers
/// can still receive null.
/// </summary>
public class GetPairingContextQueryHandler : IRequestHandler<GetPairingContextQuery, PairingContextDto?>
{
    private readonly ICatalogDbContext _catalogDb;
    private readonly ITenantConnectionResolver _connectionResolver;
    private readonly ITenantDbContextFactory _dbFactory;

    public GetPairingContextQueryHandler(
        ICatalogDbContext catalogDb,
        ITenantConnectionResolver connectionResolver,
        ITenantDbContextFactory dbFactory)
    {
        _catalogDb = catalogDb;
        _connectionResolver = connectionResolver;
        _dbFactory = dbFactory;
    }

    public Task<PairingContextDto?> Handle(GetPairingContextQuery request, CancellationToken ct)
        => PairingContextResolver.ResolveAsync(_catalogDb, _connectionResolver, _dbFactory, ct);
}

/// <summary>
/// Shared "only-active-tenant → its default branch" resolution (LOCKED:
/// pure well-known-URL pairing, NO pairing UI — the Gateway
/// auto-discovers on boot). Used by the anonymous query
/// (<see cref="GetPairingContextQueryHandler"/>) AND the anonymous
/// pre-auth Web POS manifest endpoint that synthesizes the
/// <c>api/shop/pair/*</c> contract from it.
/// </summary>
public static class PairingContextResolver
{
    /// <summary>Null when zero-or-many active tenants — never guess (single-tenant hard-lock).</summary>
    public static async Task<PairingContextDto?> ResolveAsync(
        ICatalogDbContext catalogDb,
        ITenantConnectionResolver connectionResolver,
        ITenantDbContextFactory dbFactory,
        CancellationToken ct)
    {
        // Take(2) is enough to tell one active tenant from several, so the catalog never reads
        // more than two rows however many tenants are active.
        var activeTenantIds = await catalogDb.Tenants.AsNoTracking()
            .Where(t => t.Status == TenantStatus.Active)
            .Select(t => t.Id)
            .Take(2)
            .ToListAsync(ct);
        // Zero or two-plus active tenants both yield null; pairing must never pick a tenant on its
        // own.
        if (activeTenantIds.Count != 1)
        {
            return null;
        }

        var tenantId = activeTenantIds[0];
        var connectionString = await connectionResolver.ResolveAsync(tenantId, ct);
        var db = dbFactory.Create(connectionString);
        try
        {
            // The default branch sorts first (true before false); without one, the oldest active
            // branch by CreatedAt is used. Inactive branches are never chosen.
            var branchId = await db.Branches.AsNoTracking()
                .Where(b => b.TenantId == tenantId && b.IsActive)
                .OrderByDescending(b => b.IsDefault)
                .ThenBy(b => b.CreatedAt)
                .Select(b => b.Id)
                .FirstOrDefaultAsync(ct);
            // FirstOrDefaultAsync gives Guid.Empty when the tenant has no active branch, and that
            // maps to null rather than a context holding an empty branch id.
            return branchId == Guid.Empty ? null : new PairingContextDto(tenantId, branchId);
        }
        finally
        {
            // The factory's return type may or may not be disposable, so async disposal is
            // preferred and sync disposal is the fallback.
            if (db is IAsyncDisposable ad) await ad.DisposeAsync();
            else if (db is IDisposable d) d.Dispose();
        }
    }
}
