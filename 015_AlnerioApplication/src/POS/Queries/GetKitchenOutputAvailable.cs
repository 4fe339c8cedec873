using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Services;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Queries;

/// <summary>
/// Tells the client whether kitchen output is enabled for this branch+tenant,
/// and whether it covers all lines or only the listed categories and products.
/// No permission gate.
/// </summary>
public record GetKitchenOutputAvailableQuery(Guid? BranchId)
    : IRequest<KitchenOutputDto>;

public record KitchenOutputDto(
    bool Available,
    bool AllLines = false,
    IReadOnlyList<Guid>? CategoryIds = null,
    IReadOnlyList<Guid>? ProductIds = null);

public class GetKitchenOutputAvailableQueryHandler
    : IRequestHandler<GetKitchenOutputAvailableQuery, KitchenOutputDto>
{
    private readonly ICurrentTenantService _tenantService;
    private readonly ITenantDbContext _db;

    public GetKitchenOutputAvailableQueryHandler(
        ICurrentTenantService tenantService, ITenantDbContext db)
    {
        _tenantService = tenantService;
        _db = db;
    }

    public async Task<KitchenOutputDto> Handle(
        GetKitchenOutputAvailableQuery request, CancellationToken ct)
    {
        // Tenant comes from the current tenant service, never from the request, so a caller can
        // only query routes for its own tenant. BranchId may be null and is passed through as is.
        var route = await KitchenRoutes.LoadAsync(_db, _tenantService.TenantId, request.BranchId, ct);
        // Available mirrors route.Any. The id lists are copied with ToList so the response never
        // shares the route's collections, and they are sent even when AllLines is true.
        return new KitchenOutputDto(
            route.Any,
            route.AllLines,
            route.CategoryIds.ToList(),
            route.ProductIds.ToList());
    }
}
