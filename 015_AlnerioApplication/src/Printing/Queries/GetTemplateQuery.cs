/*
 * Returns one print template of the current tenant as a DTO. The query record declares, through
 * explicit interface members, the settings:manage permission and the Printing feature it requires.
 * The handler logs the lookup, reads the template without change tracking, and maps its fields to
 * PrintTemplateDto.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Printing.DTOs;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Queries;

public record GetTemplateQuery(Guid Id) : IRequest<PrintTemplateDto>, IRequirePermission, IRequireFeature
{
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}

public class GetTemplateQueryHandler : IRequestHandler<GetTemplateQuery, PrintTemplateDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetTemplateQueryHandler> _logger;

    public GetTemplateQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<GetTemplateQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PrintTemplateDto> Handle(GetTemplateQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting print template {TemplateId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // Filtering by tenant as well as by Id means a template from another tenant surfaces as
        // NotFoundException, not as data.
        var t = await _db.PrintTemplates.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == request.Id && x.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("PrintTemplate", request.Id);

        return new PrintTemplateDto(t.Id, t.Name, t.TemplateType, t.Content, t.PaperWidth, t.IsDefault, t.IsActive);
    }
}
