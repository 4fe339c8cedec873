/*
 * Describes the posting of a supplier return: returned stock lines, an optional purchase invoice
 * link, discount and VAT amounts, an immediate refund and credit-note details. The record names
 * the permission and feature it requires and is marked auditable through interfaces, and it is
 * answered with a SupplierReturnDto.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Returns;

/// <summary>
/// Supplier return — header + lines, with optional refund and credit-note details.
/// </summary>
public sealed partial record PostSupplierReturnCommand(
    Guid SupplierId,
    Guid BranchId,
    string Reason,
    List<SupplierReturnLineInput> Lines,
    Guid? PurchaseInvoiceId = null,
    decimal? DiscountAmount = null,
    decimal? VatAmount = null,
    decimal RefundNow = 0,
    string? RefundSource = null,
    Guid? RefundMethodId = null,
    string? RepresentativeName = null,
    string? Notes = null,
    string? CreditNoteReference = null,
    DateTime? CreditNoteDate = null,
    string? IdempotencyKey = null,
    Guid? StoreId = null,
    Guid? DrawerTerminalId = null
) : IRequest<SupplierReturnDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// The explicit implementation hides this constant from the record's public members, so it is
    /// read only through IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:manage";
    /// <summary>
    /// This value is the same for every instance, whatever the record's field values are.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Procurement";
}

/// <summary>
/// One returned item in the given unit of measure, with optional links to an invoice line, a batch
/// and serial numbers; UnitPrice defaults to zero.
/// </summary>
public sealed record SupplierReturnLineInput(
    Guid InventoryItemId,
    Guid UomId,
    decimal Quantity,
    decimal UnitPrice = 0,
    string? PricePreset = null,
    Guid? PurchaseInvoiceLineId = null,
    Guid? BatchStockId = null,
    List<string>? SerialNumbers = null
);
