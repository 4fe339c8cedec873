namespace Alnerio.Application.Inventory;

/// <summary>Recognised <c>ReferenceType</c> values on a stock movement.</summary>
public static class ReferenceTypes
{
    /// <summary>
    /// ReferenceType says which kind of document a movement's reference id points at; a movement
    /// may also carry none of these.
    /// </summary>
    public const string Ticket = "Ticket";
    public const string Transfer = "Transfer";
    public const string PurchaseInvoice = "PurchaseInvoice";
    public const string SupplierReturn = "SupplierReturn";
}
