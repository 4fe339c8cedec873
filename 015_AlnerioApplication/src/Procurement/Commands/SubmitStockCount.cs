/*
 * Marks one of the current tenant's stock counts as submitted and returns it as a DTO. The command
 * needs the "procurement:manage" permission and is marked auditable. The handler loads the count
 * and its lines, filtered by id and the current tenant, and calls the entity's Submit. It then
 * saves the change and builds the DTO from the context and the count.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Mapping;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public record SubmitStockCountCommand(Guid StockCountId)
    : IRequest<StockCountDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "procurement:manage";
}

public class SubmitStockCountCommandHandler : IRequestHandler<SubmitStockCountCommand, StockCountDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<SubmitStockCountCommandHandler> _logger;

    public SubmitStockCountCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<SubmitStockCountCommandHandler> logger)
    {
        _tenant = tenant; _db = db; _logger = logger;
    }

    public async Task<StockCountDto> Handle(SubmitStockCountCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Submitting stock count {CountId}", request.StockCountId);

        // Because the query also checks the tenant, a count owned by another tenant throws
        // NotFoundException, just as an unknown id does.
        var count = await _db.StockCounts
            .Include(c => c.Lines)
            .FirstOrDefaultAsync(
                c => c.Id == request.StockCountId && c.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("StockCount", request.StockCountId);

        count.Submit();
        // Save only after Submit so the new state is stored before BuildDto reads from the same
        // context.
        await _db.SaveChangesAsync(ct);

        return await StockCountDtoMapper.BuildDto(_db, count, ct);
    }
}
