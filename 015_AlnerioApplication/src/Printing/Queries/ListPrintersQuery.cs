/*
 * Lists the current tenant's printers sorted by name, optionally limited to one branch, and maps
 * each printer using discovery data loaded once per call. The query record also implements
 * RequiredPermission from the single-permission interface.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Queries;

public record ListPrintersQuery(Guid? BranchId) : IRequest<List<PrinterDto>>, IRequireAnyPermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";

    /// <summary>
    /// The caller needs at least one of these two permissions.
    /// </summary>
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions =>
    [
        "settings:manage",
        "branches:manage"
    ];
}

public class ListPrintersQueryHandler : IRequestHandler<ListPrintersQuery, List<PrinterDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListPrintersQueryHandler> _logger;

    public ListPrintersQueryHandler(ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<ListPrintersQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<PrinterDto>> Handle(ListPrintersQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing printers for tenant {TenantId}", _tenant.TenantId);

        var query = _db.Printers.AsNoTracking()
            .Where(p => p.TenantId == _tenant.TenantId);

        // A null BranchId returns printers from every branch of the tenant.
        if (request.BranchId.HasValue)
            query = query.Where(p => p.BranchId == request.BranchId.Value);

        var printers = await query.OrderBy(p => p.Name).ToListAsync(ct);

        // Usability data is loaded once for the whole tenant after the printer list, and the same
        // result is passed to every ToDto call instead of being queried per printer.
        var discovered = await PrinterUsability.LoadAsync(_db, _tenant.TenantId, ct);

        return printers.Select(p => PrinterDtoMapping.ToDto(p, discovered)).ToList();
    }
}
