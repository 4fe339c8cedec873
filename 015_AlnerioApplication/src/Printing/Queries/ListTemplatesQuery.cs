/*
 * Returns the current tenant's print templates sorted by name as DTOs, with the query declaring
 * the permission and feature it requires through two interfaces.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Queries;

/// <summary>
/// Lists the tenant's print templates; the same gate as <see cref="GetTemplateQuery"/>.
/// </summary>
public record ListTemplatesQuery : IRequest<List<PrintTemplateDto>>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Explicit implementations keep these requirement strings off the record's public members, so
    /// they are read only through the interfaces.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}

public class ListTemplatesQueryHandler : IRequestHandler<ListTemplatesQuery, List<PrintTemplateDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public ListTemplatesQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<List<PrintTemplateDto>> Handle(ListTemplatesQuery request, CancellationToken ct)
    {
        // Rows are read untracked because they are only mapped. The tenant filter keeps other
        // tenants' templates out, and a tenant with none gets an empty list.
        var templates = await _db.PrintTemplates.AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId)
            .OrderBy(t => t.Name)
            .ToListAsync(ct);

        // Mapping runs in memory after the query completes.
        return templates
            .Select(t => new PrintTemplateDto(t.Id, t.Name, t.TemplateType, t.Content, t.PaperWidth, t.IsDefault, t.IsActive))
            .ToList();
    }
}
