/*
 * Defines the purchase-order approval request and its handler. The record carries only the order
 * id and, through explicit interface members, declares the permission and feature it requires and
 * that it is auditable. The handler loads the tenant's order with its lines, calls Approve and
 * saves.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public record ApprovePurchaseOrderCommand(Guid PurchaseOrderId) : IRequest<Unit>,
    IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation keeps the permission and feature strings off the record's public
    /// members, so they are reachable only through the interfaces.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:manage";
    string IRequireFeature.RequiredFeature => "Procurement";
}

public class ApprovePurchaseOrderCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<ApprovePurchaseOrderCommandHandler> logger)
    : IRequestHandler<ApprovePurchaseOrderCommand, Unit>
{
    public async Task<Unit> Handle(ApprovePurchaseOrderCommand request, CancellationToken ct)
    {
        logger.LogInformation("Approving purchase order {PurchaseOrderId}", request.PurchaseOrderId);

        // Lines are included so they are loaded when Approve runs; an order from another tenant
        // throws NotFoundException like an unknown id.
        var entity = await db.PurchaseOrders
            .Include(p => p.Lines)
            .FirstOrDefaultAsync(p => p.Id == request.PurchaseOrderId && p.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException("PurchaseOrder", request.PurchaseOrderId);

        entity.Approve();
        await db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
