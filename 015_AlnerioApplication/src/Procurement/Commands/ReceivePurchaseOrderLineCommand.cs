/*
 * Describes a request to record a received quantity on one purchase order line, with optional
 * batch, expiry and serial details, returning a purchase order DTO and subject to permission and
 * feature checks.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Commands;

public record ReceivePurchaseOrderLineCommand(
    Guid PurchaseOrderId,
    Guid LineId,
    decimal QuantityReceived,
    string? BatchNumber = null,
    DateTime? ExpiryDate = null,
    List<string>? SerialNumbers = null) : IRequest<PurchaseOrderDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so these strings are reachable only through the interfaces and not
    /// as members of the record itself.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:manage";

    string IRequireFeature.RequiredFeature => "Procurement";
}
