/*
 * Closes one purchase order of the current tenant. It looks the order up by id and tenant, throws
 * NotFoundException if no row matches, calls the entity's Close, and then saves the change.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public class ClosePurchaseOrderCommandHandler
    : IRequestHandler<ClosePurchaseOrderCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ClosePurchaseOrderCommandHandler> _logger;

    public ClosePurchaseOrderCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ClosePurchaseOrderCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<Unit> Handle(ClosePurchaseOrderCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Closing purchase order {PurchaseOrderId}", request.PurchaseOrderId);

        // Filtering on TenantId as well as Id makes an order id that belongs to another tenant end
        // in NotFoundException, so that order is left unchanged.
        var po = await _db.PurchaseOrders
            .FirstOrDefaultAsync(p => p.Id == request.PurchaseOrderId && p.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("PurchaseOrder", request.PurchaseOrderId);

        po.Close();
        // Close only changes the tracked entity, and nothing reaches the database until
        // SaveChangesAsync runs.
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
