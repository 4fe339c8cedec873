/*
 * Returned base quantity, net amount and preset names for one invoice line; None is the empty,
 * all-zero value.
 */
using System.Collections.Generic;

namespace Alnerio.Application.Procurement.Returns;

public sealed record InvoiceLineReturned(decimal BaseQuantity, decimal Net, IReadOnlySet<string> Presets)
{
    public static readonly InvoiceLineReturned None = new(0, 0, new HashSet<string>());
}
