using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Invoices;

/// <summary>
/// A single line item in a purchase invoice posting request.
/// </summary>
public sealed record PurchaseInvoiceLineInput(
    Guid InventoryItemId,
    Guid UomId,
    decimal Quantity,
    // Bonus (free) units delivered alongside the paid units, at zero unit
    // cost. 0 = no bonus.
    decimal BonusQuantity,
    // The line's purchase cost per unit of this UOM, paid units only (bonus
    // units carry no cost). 0 = not recorded.
    decimal UnitPrice,
    decimal LineDiscount,
    string? BatchNumber = null,
    DateTime? ExpiryDate = null,
    List<string>? SerialNumbers = null,
    Guid? PurchaseOrderLineId = null // Links back to the PO line
);

/// <summary>
/// Command to post a supplier purchase invoice, adding stock to the ledger and creating an AP record.
/// </summary>
public sealed record PostPurchaseInvoiceCommand(
    Guid SupplierId,
    Guid BranchId,
    List<PurchaseInvoiceLineInput> Lines,
    string? SupplierInvoiceNumber = null,
    DateTime? SupplierInvoiceDate = null,
    decimal InvoiceDiscount = 0,
    decimal VatAmount = 0,
    decimal PaidNow = 0,
    string? PaymentSource = null,
    Guid? PaymentMethodId = null,
    string? PaymentReference = null,
    Guid? PurchaseOrderId = null,
    string? Notes = null,
    // Idempotency key, so that a posting can be retried safely without
    // creating a duplicate invoice.
    string? IdempotencyKey = null,
    // Explicit operator override of the supplier-invoice-number duplicate check.
    bool ConfirmDuplicateSupplierInvoice = false,
    // Optional receiving context; omit both to keep the previous behaviour.
    Guid? StoreId = null,
    Guid? DrawerTerminalId = null
) : IRequest<PurchaseInvoiceDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{

    /// <summary>
    /// Pipeline behaviors read this explicit interface member to gate posting; a caller without the
    /// procurement:manage permission is refused before the handler runs, so renaming the string
    /// silently changes who may post invoices.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:manage";
    /// <summary>
    /// Posting also requires the Procurement feature to be enabled, checked separately from the
    /// permission, so holding procurement:manage is not enough when the feature is off.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Procurement";
}
