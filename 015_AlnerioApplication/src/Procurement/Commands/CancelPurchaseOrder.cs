/*
 * Loads the current tenant's purchase order with its lines and tells the aggregate to cancel
 * itself. It then saves the change through the tenant database context.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// Cancels a purchase order of the current tenant. Requires "procurement:manage".
/// </summary>
public record CancelPurchaseOrderCommand(Guid PurchaseOrderId)
    : IRequest<Unit>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// These explicit interface implementations keep the permission and feature names off the
    /// record's public members, so they can be read only through the interfaces.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:manage";
    string IRequireFeature.RequiredFeature => "Procurement";
}

public class CancelPurchaseOrderCommandHandler
    : IRequestHandler<CancelPurchaseOrderCommand, Unit>
{
    private readonly ICurrentTenantService tenant;
    private readonly ITenantDbContext db;
    private readonly ILogger<CancelPurchaseOrderCommandHandler> logger;

    public CancelPurchaseOrderCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<CancelPurchaseOrderCommandHandler> logger)
    {
        this.tenant = tenant;
        this.db     = db;
        this.logger = logger;
    }

    public async Task<Unit> Handle(CancelPurchaseOrderCommand request, CancellationToken ct)
    {
        logger.LogInformation("Cancelling purchase order {PurchaseOrderId}", request.PurchaseOrderId);

        // Matching both the id and the current tenant's id makes another tenant's order look the
        // same as a missing one: both cases raise NotFoundException.
        var po = await db.PurchaseOrders
            .Include(p => p.Lines)
            .FirstOrDefaultAsync(p =>
                p.Id == request.PurchaseOrderId && p.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(PurchaseOrder), request.PurchaseOrderId);

        po.Cancel();

        // This persists whatever Cancel changed on the tracked order and its lines; if Cancel
        // throws, this line is never reached.
        await db.SaveChangesAsync(ct);

        return Unit.Value;
    }
}
