using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Procurement.Services;

namespace Alnerio.Domain.Procurement.Aggregates;

/// <summary>The reasons a supplier will take goods back.</summary>
public static class SupplierReturnReasons
{
    public const string NearExpiry = "NearExpiry";
    public const string Expired = "Expired";
    public const string Damaged = "Damaged";
    public const string Wrong = "Wrong";
    public const string Unsold = "Unsold";
    public const string Other = "Other";

    /// <summary>
    /// Create checks the reason against this list with an exact, case-sensitive match.
    /// </summary>
    public static readonly string[] All = [NearExpiry, Expired, Damaged, Wrong, Unsold, Other];

}

/// <summary>
/// Goods sent back to a supplier — the mirror of a purchase invoice.
///
/// The reason lives on the header, not on its lines, since goods go
/// back for one reason almost always.
///
/// RECOGNITION OF THE CREDIT STAYS SEPARATE from the movement. The
/// credit note may not exist — or not have been entered — when the
/// goods physically leave, and nothing here waits for it. A return is
/// <c>Posted</c> and may point at the bill it relates to rather than
/// being rolled into it. <c>CreditedAmount</c> replaces
/// <c>NetTotal</c> once a note is recorded, and
/// <c>RecordCreditNote</c> returns the piaster delta instead of
/// writing a supplier ledger entry.
/// </summary>
public class SupplierReturn : AggregateRoot, ITenantScoped
{
    private readonly List<SupplierReturnLine> _lines = [];

    public Guid TenantId { get; set; }
    public string Number { get; private set; } = string.Empty;
    public Guid SupplierId { get; private set; }
    public Guid BranchId { get; private set; }
    public Guid StoreId { get; private set; }
    /// <summary>
    /// The bill these goods came from, when there is one. Nothing here
    /// is constrained to it: a return may be standalone.
    /// </summary>
    public Guid? PurchaseInvoiceId { get; private set; }
    public string Reason { get; private set; } = SupplierReturnReasons.Other;
    public string Status { get; private set; } = Statuses.Posted;
    public string? Notes { get; private set; }
    /// <summary>Who collected the goods — a name on a delivery note.</summary>
    public string? RepresentativeName { get; private set; }

    public decimal Subtotal { get; private set; }
    public decimal DiscountAmount { get; private set; }
    public decimal VatAmount { get; private set; }
    public decimal NetTotal { get; private set; }
    /// <summary>Sum of the reallocated landed-cost top-up across lines —
    /// the part of the return's cost that came from the bill, not from
    /// <c>PurchasePriceWac</c>.</summary>
    public decimal CarryingCost { get; private set; }

    /// <summary>What came back at once, for a cash refund —
    /// already clamped to this return's net.</summary>
    public decimal RefundNow { get; private set; }
    /// <summary>Which account received <see cref="RefundNow"/> —
    /// kept only when the refund is non-zero.</summary>
    public string? RefundSource { get; private set; }
    public Guid? RefundMethodId { get; private set; }

    /// <summary>Recorded independently of the goods movement; the note
    /// may land later, or never for a standalone return.</summary>
    public string? CreditNoteReference { get; private set; }
    public DateTime? CreditNoteDate { get; private set; }
    /// <summary>What the recognised credit was actually worth —
    /// replaces <c>NetTotal</c> once a note is entered, since an
    /// allowance knocked off a bill is not always what was computed.</summary>
    public decimal? CreditedAmount { get; private set; }
    /// <summary>
    /// This is the credit the supplier is treated as owing. It falls back to the computed net until
    /// a credited amount is set.
    /// </summary>
    public decimal EffectiveCredit => CreditedAmount ?? NetTotal;

    public string? IdempotencyKey { get; private set; }
    public string RequestHash { get; private set; } = string.Empty;

    public Guid CreatedByUserId { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public IReadOnlyList<SupplierReturnLine> Lines => _lines.AsReadOnly();

    public static class Statuses
    {
        public const string Posted = "Posted";
    }

    private SupplierReturn() { }

    public static SupplierReturn Create(
        Guid tenantId,
        string number,
        Guid supplierId,
        StoreRef store,
        Guid? purchaseInvoiceId,
        string reason,
        string? notes,
        string? representativeName,
        string? creditNoteReference,
        DateTime? creditNoteDate,
        string? idempotencyKey,
        string requestHash,
        Guid createdByUserId,
        DateTime createdAtUtc)
    {
        var scope = store.Require();
        if (string.IsNullOrWhiteSpace(number))
            throw new DomainException("SUPPLIER_RETURN_NUMBER_REQUIRED",
                "A supplier return needs a number.");
        if (supplierId == Guid.Empty)
            throw new DomainException("SUPPLIER_RETURN_SUPPLIER_REQUIRED",
                "A supplier return needs a supplier.");
        if (!SupplierReturnReasons.All.Contains(reason))
            throw new DomainException("SUPPLIER_RETURN_REASON_INVALID",
                $"'{reason}' is not a return reason.");
        // A request hash that is written afterward is a hash that silently
        // stops working the first time it is asked a different question.
        if (string.IsNullOrWhiteSpace(requestHash))
            throw new InvalidOperationException(
                "A supplier return is stored with its request hash.");

        return new SupplierReturn
        {
            TenantId = tenantId,
            Number = number,
            SupplierId = supplierId,
            BranchId = scope.BranchId,
            StoreId = scope.StoreId,
            PurchaseInvoiceId = purchaseInvoiceId,
            Reason = reason,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            RepresentativeName = string.IsNullOrWhiteSpace(representativeName)
                ? null : representativeName.Trim(),
            CreditNoteReference = string.IsNullOrWhiteSpace(creditNoteReference)
                ? null : creditNoteReference.Trim(),
            CreditNoteDate = creditNoteDate,
            IdempotencyKey = idempotencyKey,
            RequestHash = requestHash,
            CreatedByUserId = createdByUserId,
            CreatedAt = createdAtUtc,
            Status = Statuses.Posted,
        };
    }

    /// <summary>
    /// Adds one line. The aggregate owns the line's number and its
    /// <c>ReturnId</c>, so a line can never end up pointing at the
    /// wrong parent.
    /// </summary>
    public SupplierReturnLine AddLine(
        Guid inventoryItemId,
        Guid uomId,
        decimal quantity,
        decimal quantityInBaseUnit,
        decimal unitPrice,
        decimal lineNet,
        string? pricePreset,
        Guid? purchaseInvoiceLineId,
        IReadOnlyCollection<string> serialNumbers)
    {
        // Only the line net is rounded to money here. Quantities and the unit price are passed
        // through exactly as given.
        var line = SupplierReturnLine.Create(
            TenantId,
            Id,
            lineNumber: _lines.Count + 1,
            inventoryItemId,
            uomId,
            quantity,
            quantityInBaseUnit,
            unitPrice,
            SupplierReturnMath.RoundMoney(lineNet),
            pricePreset,
            purchaseInvoiceLineId,
            serialNumbers);
        _lines.Add(line);
        return line;
    }

    /// <summary>
    /// Computes the totals once every line is in. The refund is bounded
    /// by this return's own net, so a cash refund can never outrun what
    /// the supplier owes for it.
    /// </summary>
    public void Total(
        decimal discountAmount,
        decimal vatAmount,
        decimal refundNow,
        string? refundSource,
        Guid? refundMethodId)
    {
        if (_lines.Count == 0)
            throw new DomainException("SUPPLIER_RETURN_NO_LINES",
                "A supplier return needs at least one line.");

        // Subtotal is taken from the lines' already rounded nets. NetTotal is computed before
        // DiscountAmount and VatAmount are stored, so it works from the raw arguments, not the
        // stored rounded values.
        Subtotal = SupplierReturnMath.RoundMoney(_lines.Sum(l => l.LineNet));
        NetTotal = SupplierReturnMath.NetTotal(Subtotal, discountAmount, vatAmount);
        DiscountAmount = SupplierReturnMath.RoundMoney(discountAmount);
        VatAmount = SupplierReturnMath.RoundMoney(vatAmount);

        // The refund is kept in whole piasters and clamped to the net. A zero refund drops both
        // the source and the method, so no refund account is recorded without money moving.
        var refundPiasters = SupplierReturnMath.RefundPiasters(refundNow, NetTotal);
        RefundNow = Piasters.ToEgp(refundPiasters);
        RefundSource = refundPiasters > 0 ? refundSource : null;
        RefundMethodId = refundPiasters > 0 ? refundMethodId : null;

        // A note recorded at posting time is credited at the computed
        // net; without one the credited amount stays unset until
        // RecordCreditNote attaches it.
        if (CreditNoteReference is not null)
            CreditedAmount = NetTotal;
    }

    /// <summary>
    /// Adds up the carrying cost the lines were repriced by (see
    /// <see cref="SupplierReturnLine.CarryingCost"/>). Kept to four
    /// places here, as the lines hold — it is a purchase rate's worth
    /// of exactness, not a money amount.
    /// </summary>
    public void SumCarryingCost()
    {
        // Rounded to four places with midpoint away from zero. For example, 1.23455 becomes
        // 1.2346.
        CarryingCost = Math.Round(_lines.Sum(l => l.CarryingCost), 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Records the supplier's credit note against this return — an
    /// event independent of the goods leaving, entered whenever the
    /// note actually lands. When <paramref name="creditedAmount"/> is
    /// not given, the credit recognised so far is kept. The returned
    /// piaster value is the change against whatever was being
    /// recognised before, for the caller to act on.
    /// </summary>
    public long RecordCreditNote(string? reference, DateTime? date, decimal? creditedAmount)
    {
        // Zero is allowed, so a note can record that nothing was credited. A null amount keeps the
        // current credit.
        if (creditedAmount.HasValue && creditedAmount.Value < 0m)
            throw new DomainException("SUPPLIER_RETURN_CREDIT_INVALID",
                "The credited amount cannot be negative.");

        var before = EffectiveCredit;
        var after = creditedAmount.HasValue
            ? SupplierReturnMath.RoundMoney(creditedAmount.Value)
            : before;
        // The delta is positive when the recognised credit falls. For example, if 100.00 was
        // recognised and the note says 95.50, the delta is 4.50 expressed in piasters. If no
        // amount is given, the delta is 0.
        var delta = Piasters.From(before) - Piasters.From(after);

        // Each call replaces the reference and the date, even with blanks or null. This means a
        // later call can clear a note that was recorded earlier.
        CreditNoteReference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        CreditNoteDate = date;
        CreditedAmount = after;
        return delta;
    }
}
