using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>
/// Records a refund received from a supplier on their account. It requires the
/// <c>suppliers:pay</c> permission and is an auditable command.
/// </summary>
public sealed partial record ReceiveSupplierRefundCommand(
    Guid SupplierId, Guid BranchId, decimal Amount, string Source,
    Guid? PaymentMethodId = null, string? Reference = null, string? Notes = null,
    string? IdempotencyKey = null, Guid? DrawerTerminalId = null)
        : IRequest<SupplierPaymentDto>,
          IRequirePermission, IAuditableCommand {

    /// <summary>
    /// This is the same permission string as recording a payment, so holders of it can both pay
    /// suppliers and record refunds from them.
    /// </summary>
    string IRequirePermission.RequiredPermission => "suppliers:pay";
}
