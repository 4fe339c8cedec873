namespace Alnerio.Application.Identity.Queries;

/// <summary>
/// Canonical kind names for tenant-data IDs attached to audit-trail events. The nine
/// SYS-extension tables deliberately reuse their host kind: the audit page takes a fixed
/// kind-to-entity resolver rather than deriving the entity from the URL, so a new kind per
/// table would be a page-code change for no event-data gain.
/// </summary>
public static class AuditReferenceKinds
{
    /// <summary>
    /// Every kind here is a lower-camel string compared as written. The audit page resolves kind to
    /// entity through a fixed table, so adding a kind here needs a matching entry there. Renaming
    /// one orphans events already written under the old text.
    /// </summary>
    public const string Ticket = "ticket";
    public const string OrderLine = "orderLine";
    public const string Product = "product";
    public const string Variant = "variant";
    public const string ModifierGroup = "modifierGroup";
    public const string Modifier = "modifier";
    /// <summary>
    /// A recipe row. Used by the tax-calculation-type and price-list row audits (background
    /// follow-ups to inventory re-base re-push flags; a price revision records the price
    /// list the editor's link belongs to); also written directly by the recipe commands.
    /// </summary>
    public const string Recipe = "recipe";
    /// <summary>A recipe substitute set row. Written by the recipe substitute commands.</summary>
    public const string RecipeSubstitute = "recipeSubstitute";
    /// <summary>
    /// The kinds below follow the same casing rule as those above. No two constants may share a
    /// value, or the resolver could not tell their entities apart.
    /// </summary>
    public const string Category = "category";
    public const string CalculationType = "calculationType";
    public const string Branch = "branch";
    public const string User = "user";
    public const string Role = "role";
    public const string Terminal = "terminal";
    public const string Department = "department";
    public const string TicketType = "ticketType";
    public const string PaymentMethod = "paymentMethod";
    public const string Shift = "shift";
    public const string Customer = "customer";
    public const string Entity = "entity";
    public const string EntityType = "entityType";
    public const string InventoryItem = "inventoryItem";
    public const string Uom = "uom";
    public const string Batch = "batch";
    public const string Serial = "serial";
    /// <summary>
    /// BatchRecall and Rma name records of their own, distinct from Batch and Serial, even though
    /// they concern the same stock.
    /// </summary>
    public const string BatchRecall = "batchRecall";
    public const string Rma = "rma";
    public const string Supplier = "supplier";
    public const string PurchaseOrder = "purchaseOrder";
    public const string PurchaseOrderLine = "purchaseOrderLine";
    public const string PurchaseInvoice = "purchaseInvoice";
    public const string PurchaseInvoiceLine = "purchaseInvoiceLine";
    public const string SupplierReturn = "supplierReturn";
    public const string StockCount = "stockCount";
    public const string Store = "store";
    public const string StockTransfer = "stockTransfer";
    public const string Printer = "printer";
    public const string Template = "template";
    /// <summary>A print document row. Used by the ticket-type row audit's cascade follow-up.</summary>
    public const string PrintDocument = "printDocument";
    public const string KdsStation = "kdsStation";
    public const string Rule = "rule";
    public const string StatusGroup = "statusGroup";
    public const string TicketStatusState = "ticketStatusState";
    public const string TicketTimer = "ticketTimer";
    public const string PriceList = "priceList";
    public const string Menu = "menu";
    public const string EntityScreen = "entityScreen";
    public const string ScaleBarcodeRule = "scaleBarcodeRule";
    public const string TicketNumerator = "ticketNumerator";
    /// <summary>
    /// ReceiptIssuance names the issuance row, not the ticket or the print document it comes from.
    /// </summary>
    public const string ReceiptIssuance = "receiptIssuance";
    public const string Payment = "payment";
    public const string CustomerReturn = "customerReturn";
    public const string ImportDraft = "importDraft";
}
