/*
 * Immutable records that carry a purchase invoice with its lines and the returns made against it.
 * The invoice record embeds a list of return summaries, so both travel as one value.
 */
using System;
using System.Collections.Generic;

namespace Alnerio.Application.Procurement.DTOs;

/// <summary>
/// The last four parameters have defaults, so callers may omit them: BranchName and StoreName
/// become empty, StoreId becomes Guid.Empty, and TimeZone becomes Africa/Cairo.
/// </summary>
public sealed record PurchaseInvoiceDto(
    Guid Id, string Number,
    Guid SupplierId, string SupplierNameAr, string SupplierNameEn,
    Guid BranchId, Guid? PurchaseOrderId, string? PurchaseOrderNumber,
    string? SupplierInvoiceNumber, DateTime? SupplierInvoiceDate,
    decimal Subtotal, decimal InvoiceDiscount, decimal VatAmount, decimal NetTotal,
    decimal PaidNow, string? PaymentSource, string Status, string? Notes,
    DateTime CreatedAt, decimal SupplierBalance,
    List<PurchaseInvoiceLineDto> Lines,
    decimal ReturnedSubtotal,
    decimal ReturnedDiscount,
    decimal ReturnedVat,
    List<PurchaseInvoiceReturnRefDto> Returns,
    string BranchName = "", string TimeZone = "Africa/Cairo",
    Guid StoreId = default, string StoreName = "");

/// <summary>
/// Summary of one return, stored as an element of the invoice's Returns list.
/// </summary>
public sealed record PurchaseInvoiceReturnRefDto(
    Guid Id, string Number, DateTime CreatedAt, string? Reason, decimal NetTotal);
