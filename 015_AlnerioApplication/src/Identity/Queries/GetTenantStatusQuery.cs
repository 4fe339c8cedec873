using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Queries;

/// <summary>
/// Anonymous lookup used by the login page to detect whether the
/// currently-resolved tenant is suspended.
///
/// 1. Implements <see cref="IAnonymousRequest"/> so the endpoint can be
///    reachable BEFORE the caller has a JWT.
/// 2. Reads from the catalog DB (the source of truth for tenant status).
/// </summary>
public record GetTenantStatusQuery(Guid TenantId) : IRequest<TenantStatusResponse>, IAnonymousRequest;

public record TenantStatusResponse(Guid TenantId, string Status);

/// <summary>
/// Reads the catalog only and never the tenant database, so it still answers when the caller has no
/// token.
/// </summary>
public sealed class GetTenantStatusQueryHandler
    : IRequestHandler<GetTenantStatusQuery, TenantStatusResponse>
{
    private readonly ICatalogDbContext _catalogDb;

    public GetTenantStatusQueryHandler(ICatalogDbContext catalogDb)
    {
        _catalogDb = catalogDb;
    }

    public async Task<TenantStatusResponse> Handle(
        GetTenantStatusQuery request,
        CancellationToken ct)
    {
        var tenant = await _catalogDb.Tenants
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == request.TenantId, ct);

        // An unknown id is an error, not a default status, so the login page can tell a missing
        // tenant from a suspended one.
        if (tenant is null)
            throw new NotFoundException("Tenant", request.TenantId);

        // Lower-case stable string the UI can route on.
        return new TenantStatusResponse(tenant.Id, tenant.Status.ToString().ToLowerInvariant());
    }
}
