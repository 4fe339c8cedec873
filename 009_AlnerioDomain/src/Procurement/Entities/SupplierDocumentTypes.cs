/*
 * String constants naming the two supplier document kinds: purchase invoice and return.
 */
namespace Alnerio.Domain.Procurement.Entities;

public static class SupplierDocumentTypes
{
    public const string PurchaseInvoice = "PurchaseInvoice";
    public const string SupplierReturn = "SupplierReturn";
}
