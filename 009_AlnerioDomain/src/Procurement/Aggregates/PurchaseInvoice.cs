namespace Alnerio.Domain.Procurement.Aggregates;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Procurement.Services;

/// <summary>
/// A purchase invoice — the single document the procurement desk waits on. Goods in,
/// the supplier's debt booked, and what was paid up front, all on one screen.
///
/// The invoice is posted straight away and the stock it brings in lands in the same
/// transaction.
///
/// Where a purchase order is the intent ("we expect this from them"), the invoice is
/// the fact ("this arrived, and this is what it cost").
/// </summary>
public class PurchaseInvoice : AggregateRoot, ITenantScoped
{
    public Guid TenantId { get; set; }

    public string Number { get; private set; } = string.Empty;

    public Guid SupplierId { get; private set; }

    /// <summary>
    /// The branch the stock landed in and the supplier ledger books against.
    /// </summary>
    public Guid BranchId { get; private set; }

    /// <summary>
    /// The store the stock physically went into. Captured rather than inferred from the
    /// branch's primary store later — a branch can have more than one store.
    /// </summary>
    public Guid StoreId { get; private set; }

    /// <summary>
    /// The purchase order this invoice was raised against, when there is one. A
    /// standalone purchase leaves this null.
    /// </summary>
    public Guid? PurchaseOrderId { get; private set; }

    /// <summary>
    /// The supplier's own document number, verbatim. Kept because reconciling the
    /// account against the supplier's statement is done by that number, not ours.
    /// Optional — plenty of suppliers send a till receipt with nothing on it.
    /// </summary>
    public string? SupplierInvoiceNumber { get; private set; }

    /// <summary>
    /// The supplier's date on the document. Nullable for the same reason the numbering
    /// above is.
    /// </summary>
    public DateTime? SupplierInvoiceDate { get; private set; }

    /// <summary>
    /// Sum of the lines, before the header discount and before VAT.
    /// </summary>
    public decimal Subtotal { get; private set; }

    /// <summary>
    /// A discount on the whole invoice.
    /// </summary>
    public decimal InvoiceDiscount { get; private set; }

    public decimal VatAmount { get; private set; }

    /// <summary>
    /// What the supplier is owed, worked out from the subtotal, the header discount
    /// and VAT.
    /// </summary>
    public decimal NetTotal { get; private set; }

    /// <summary>
    /// What was settled against this invoice up front. The unpaid remainder of NetTotal
    /// rides the supplier's account.
    /// </summary>
    public decimal PaidNow { get; private set; }

    public string? Notes { get; private set; }

    /// <summary>
    /// Every invoice is created as Posted.
    /// </summary>
    public string Status { get; private set; } = Statuses.Posted;

    public string? IdempotencyKey { get; private set; }

    /// <summary>
    /// A fingerprint of the request that booked this invoice, so a replay of the same
    /// idempotency key with a different body can be told apart.
    /// </summary>
    public string? RequestHash { get; private set; }

    public Guid CreatedByUserId { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private readonly List<PurchaseInvoiceLine> _lines = new();
    public IReadOnlyList<PurchaseInvoiceLine> Lines => _lines.AsReadOnly();

    private PurchaseInvoice() { }

    public static PurchaseInvoice Create(
        Guid tenantId,
        string number,
        Guid supplierId,
        StoreRef store,
        Guid createdByUserId,
        DateTime createdAtUtc,
        Guid? purchaseOrderId,
        string? supplierInvoiceNumber,
        DateTime? supplierInvoiceDate,
        string? notes,
        string idempotencyKey,
        string? requestHash = null)
    {
        // The store is resolved first, so a missing store fails before the number and supplier
        // checks run. It fixes both the branch and the store.
        var resolved = store.Require();

        if (string.IsNullOrWhiteSpace(number))
            throw new DomainException(
                "PURCHASE_INVOICE_NUMBER_REQUIRED",
                "A purchase invoice needs a number.");

        if (supplierId == Guid.Empty)
            throw new DomainException(
                "PURCHASE_INVOICE_SUPPLIER_REQUIRED",
                "A purchase invoice needs a supplier.");

        // The totals start at zero and stay there until Total runs, so an invoice is Posted from
        // the moment it is created even with no lines and no totals.
        return new PurchaseInvoice
        {
            TenantId = tenantId,
            Number = number,
            SupplierId = supplierId,
            BranchId = resolved.BranchId,
            StoreId = resolved.StoreId,
            CreatedByUserId = createdByUserId,
            CreatedAt = createdAtUtc,
            PurchaseOrderId = purchaseOrderId,
            SupplierInvoiceNumber = string.IsNullOrWhiteSpace(supplierInvoiceNumber)
                ? null
                : supplierInvoiceNumber.Trim(),
            SupplierInvoiceDate = supplierInvoiceDate,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            IdempotencyKey = idempotencyKey,
            RequestHash = requestHash,
            Status = Statuses.Posted
        };
    }

    /// <summary>
    /// Adds a line and works out its net and its cost before anything goes in. Doing
    /// the arithmetic at capture — not at posting — keeps what the programme shows and
    /// what lands in the stock row in agreement.
    /// </summary>
    public PurchaseInvoiceLine AddLine(
        Guid inventoryItemId,
        Guid uomId,
        decimal quantity,
        decimal bonusQuantity,
        decimal unitPrice,
        decimal lineDiscount,
        string? batchNumber,
        DateTime? expiryDate,
        IReadOnlyCollection<string>? serialNumbers,
        Guid? purchaseOrderLineId)
    {
        // The cost is worked out from the unrounded net. Bonus units spread it more thinly: 10 at
        // 12 less a discount of 20 gives a net of 100, and with 10 bonus units the cost is 100 /
        // 20 = 5 per unit.
        var lineNet = PurchaseInvoiceMath.LineNet(quantity, unitPrice, lineDiscount);
        var unitCost = PurchaseInvoiceMath.UnitCost(lineNet, quantity, bonusQuantity);

        var line = PurchaseInvoiceLine.Create(
            TenantId,
            Id,
            _lines.Count + 1,
            inventoryItemId,
            uomId,
            quantity,
            bonusQuantity,
            unitPrice,
            lineDiscount,
            lineNet,
            unitCost,
            batchNumber,
            expiryDate,
            serialNumbers,
            purchaseOrderLineId);

        _lines.Add(line);
        return line;
    }

    /// <summary>
    /// Works the header totals out from the lines. It is done in one place on purpose:
    /// the same figures need to land on the printed invoice and the supplier's account,
    /// and hand-rolled copies would be a reporting defect waiting for a rounding rule
    /// to change.
    /// </summary>
    public void Total(decimal invoiceDiscount, decimal vatAmount, decimal paidNow)
    {
        // Totalling needs at least one line, so an invoice can't carry a header total without
        // lines behind it.
        if (_lines.Count == 0)
            throw new DomainException(
                "PURCHASE_INVOICE_NO_LINES",
                "A purchase invoice needs at least one line.");

        if (paidNow < 0)
            throw new DomainException(
                "PURCHASE_INVOICE_PAID_INVALID",
                "The amount paid now cannot be negative.");

        // The subtotal is the rounded sum of the line nets, which are not rounded one by one, so
        // it can differ by a piaster from adding up the rounded lines on a printout.
        Subtotal = PurchaseInvoiceMath.RoundMoney(_lines.Sum(l => l.LineNet));
        // The net total is worked out from the raw discount and VAT, and only afterwards are those
        // two rounded for storage. A rounding rule applied in one place must be applied in the
        // other as well.
        NetTotal = PurchaseInvoiceMath.NetTotal(Subtotal, invoiceDiscount, vatAmount);
        InvoiceDiscount = PurchaseInvoiceMath.RoundMoney(invoiceDiscount);
        VatAmount = PurchaseInvoiceMath.RoundMoney(vatAmount);
        // Paying more than NetTotal is not refused here. Only a negative payment is.
        PaidNow = PurchaseInvoiceMath.RoundMoney(paidNow);
    }

    public static class Statuses
    {
        public const string Posted = "Posted";
    }
}
