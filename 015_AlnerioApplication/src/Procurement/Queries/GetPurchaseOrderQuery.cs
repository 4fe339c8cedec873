/*
 * Requests a purchase order by id, returning a PurchaseOrderDto, and names the permission and
 * feature it needs.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Queries;

public record GetPurchaseOrderQuery(
    Guid PurchaseOrderId) : IRequest<PurchaseOrderDto>, IRequirePermission, Common.Interfaces.IRequireFeature
{
    /// <summary>
    /// Implemented explicitly, so this value can only be read through the interface, not as a
    /// member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:view";
    string Common.Interfaces.IRequireFeature.RequiredFeature => "Procurement";
}
