/*
 * Holds an invoice's returned lines keyed by line id, with subtotal, discount, VAT and count
 * totals.
 */
using System;
using System.Collections.Generic;

namespace Alnerio.Application.Procurement.Returns;

public sealed record InvoiceReturned(IReadOnlyDictionary<Guid, InvoiceLineReturned> Lines, decimal Subtotal, decimal Discount, decimal Vat, int Count)
{
    public static readonly InvoiceReturned None = new(new Dictionary<Guid, InvoiceLineReturned>(), 0, 0, 0, 0);
    
    /// <summary>
    /// An unknown line id gets the all-zero InvoiceLineReturned.None instead of throwing
    /// KeyNotFoundException.
    /// </summary>
    public InvoiceLineReturned For(Guid invoiceLineId) => Lines.TryGetValue(invoiceLineId, out var line) ? line : InvoiceLineReturned.None;
}
