using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// Command to close a purchase order.
/// </summary>
public record ClosePurchaseOrderCommand(Guid PurchaseOrderId) : IRequest<Unit>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    // Procurement write.
    string IRequirePermission.RequiredPermission => "procurement:manage";
    /// <summary>
    /// The request needs both this feature and the procurement:manage permission.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Procurement";
}
