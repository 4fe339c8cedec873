namespace Alnerio.Application.Procurement.DTOs;

/// <summary>
/// Compact summary row for the Purchase Invoices List screen. One row
/// per <c>PurchaseInvoice</c>, aggregated from its lines for the totals
/// + the flags the UI uses to gate Return/Print.
/// </summary>
/// <param name="Id">Invoice id (returned as <c>transactionId</c> to the UI).</param>
/// <param name="Number">Internal sequential — <c>PI-YYYY-NNNNNN</c>.</param>
/// <param name="SupplierInvoiceNumber">
/// Supplier's own invoice number. Empty when not captured.
/// </param>
/// <param name="SupplierInvoiceDate">UTC date of the supplier's invoice (when captured).</param>
/// <param name="CreatedAt">UTC moment Alnerio persisted the row.</param>
/// <param name="NetTotal">
/// <c>Σ qty × unitCost</c> over every line — exclusive of tax.
/// </param>
/// <param name="LineCount">Total number of lines on this invoice.</param>
/// <param name="HasReturnable">
/// <c>true</c> when at least one line still has un-returned quantity below the
/// tenant returnable cap — drives the row's Return button state on the UI.
/// </param>
/// <param name="StoreId">Back-filled during the per-tenant Store rollout; was <c>Guid.Empty</c> pre-migration.</param>
public sealed record PurchaseInvoiceSummaryDto(
    Guid Id,
    string Number,
    string SupplierInvoiceNumber,
    DateTime? SupplierInvoiceDate,
    DateTime CreatedAt,
    decimal NetTotal,
    int LineCount,
    bool HasReturnable,
    Guid StoreId = default);
