/*
 * Answers the branch-list request by reading the current tenant's branches, without change
 * tracking, and projecting each one to a BranchDto. The tenant ID comes from the injected tenant
 * service when the query runs, not from the request, so the result depends on the caller's tenant
 * context.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Queries;

public class ListBranchesQueryHandler : IRequestHandler<ListBranchesQuery, List<BranchDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListBranchesQueryHandler> _logger;

    public ListBranchesQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<ListBranchesQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<BranchDto>> Handle(ListBranchesQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing branches");
        // Default branches come first, because true sorts above false when descending, and each
        // group is then ordered by name. Take(1000) caps the result, so a tenant with 1200
        // branches gets only the first 1000 in that order.
        return await _db.Branches.AsNoTracking()
            .Where(b => b.TenantId == _tenant.TenantId)
            .OrderByDescending(b => b.IsDefault)
            .ThenBy(b => b.Name)
            .Take(1000)
            .Select(b => new BranchDto(b.Id, b.Name, b.IsDefault, b.IsActive, b.ShiftScope))
            .ToListAsync(ct);
    }
}
