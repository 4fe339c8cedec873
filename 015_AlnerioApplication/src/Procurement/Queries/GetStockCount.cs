/*
 * Loads one stock count of the current tenant, together with its lines, as a read-only query and
 * hands it to StockCountDtoMapper.BuildDto to produce the result. The query record carries the id
 * and declares the view permission. The handler logs the id, runs the lookup and throws
 * NotFoundException when nothing matches, so the mapper is only reached with a loaded count.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Mapping;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
namespace Alnerio.Application.Procurement.Queries;
public record GetStockCountQuery(Guid Id)
    : Alnerio.Mediation.IRequest<StockCountDto>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "procurement:view";
}
public class GetStockCountQueryHandler : Alnerio.Mediation.IRequestHandler<GetStockCountQuery, StockCountDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetStockCountQueryHandler> _logger;

    public GetStockCountQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<GetStockCountQueryHandler> logger)
    { _tenant = tenant; _db = db; _logger = logger; }

    public async Task<StockCountDto> Handle(GetStockCountQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting stock count {Id}", request.Id);

        var count = await _db.StockCounts
            .AsNoTracking()
            .Include(c => c.Lines)
            .FirstOrDefaultAsync(c => c.Id == request.Id && c.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(StockCount), request.Id);

        return await StockCountDtoMapper.BuildDto(_db, count, ct);
    }
}
