using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>
/// Command — record a payment to a supplier: the amount in pounds, the branch, where the money comes from, and
/// optionally the payment method, a reference, notes, an idempotency key and the drawer's terminal.
/// Permission <c>suppliers:pay</c>.
/// </summary>
public sealed record PaySupplierCommand(
    Guid SupplierId,
    Guid BranchId,
    decimal Amount,
    string Source,
    Guid? PaymentMethodId = null,
    string? Reference = null,
    string? Notes = null,
    string? IdempotencyKey = null,
    Guid? DrawerTerminalId = null)
    : IRequest<SupplierPaymentDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This permission must stay in step with ListPayableSuppliersQuery. If it changes, a user
    /// could see the picker but be refused the payment, or be allowed to pay without a picker.
    /// </summary>
    string? IRequirePermission.RequiredPermission => "suppliers:pay";
}
