using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Procurement.Entities;

/// <summary>
/// What a row on a supplier's account records. A string rather than an enum because
/// the column is filtered and grouped in ad-hoc reports and a string reads cleanly in
/// an export.
/// </summary>
public static class SupplierTransactionTypes
{
    /// <summary>
    /// The balance carried over from before the branch moved onto this system.
    /// Exactly one per supplier, always the first row, amount = balance. Revisable
    /// until anything else follows it — after that the balance has been added to.
    /// </summary>
    public const string OpeningBalance = "OpeningBalance";

    /// <summary>Goods in on a purchase invoice. Raises what is owed.</summary>
    public const string Purchase = "Purchase";

    /// <summary>Money paid out. Lowers what is owed.</summary>
    public const string Payment = "Payment";

    /// <summary>
    /// A hand-made correction with a reason attached. Its sign is not fixed — it can
    /// go either way, so it is the one an operator has to be able to read back later
    /// and understand.
    /// </summary>
    public const string Adjustment = "Adjustment";

    /// <summary>Goods sent back. Lowers what is owed.</summary>
    public const string Return = "Return";

    /// <summary>Cash in from a return. Raises what is owed.</summary>
    public const string Refund = "Refund";

    /// <summary>
    /// This array lists every type EnsureSign accepts. A type added above but left out of the
    /// switch in EnsureSign will fail every post.
    /// </summary>
    public static readonly string[] All =
    {
        OpeningBalance,
        Purchase,
        Payment,
        Adjustment,
        Return,
        Refund
    };
}

/// <summary>
/// Where the money moved on a <see cref="SupplierTransactionTypes.Payment"/> row came
/// from. Kept in the ledger itself rather than inferred from the cash movement, so
/// that the supplier's channel balances still reconcile on a branch where the shift
/// module is switched off and no cash movement ever exists to look at.
/// </summary>
public static class SupplierPaymentSources
{
    /// <summary>Taken out of the open shift's drawer — a cash, a bank transfer, a vodafone cash.</summary>
    public const string Drawer = "Drawer";

    /// <summary>Paid straight out of the branch without going through the drawer. Used
    /// when the shift module is switched off, or for a channel that has no till.</summary>
    public const string External = "External";

    /// <summary>
    /// Nothing in this entity checks PaymentSource against this list. It is stored as given.
    /// </summary>
    public static readonly string[] All = { Drawer, External };
}

/// <summary>
/// One entry on a supplier's running account — the row the supplier-ledger report
/// statement is read off.
///
/// Every row carries the account balance as it stood once the row was stamped. That
/// makes the balance at any date something a statement can answer by itself: the last
/// row before it is the answer, with no arithmetic over the whole history every time a
/// page is opened.
///
/// The amount carries its own sign and that sign is the sign of its effect on the
/// balance — a <see cref="SupplierTransactionTypes.Purchase"/> is positive, a
/// <see cref="SupplierTransactionTypes.Payment"/> is negative. Nobody consuming the
/// ledger has to know what each type means to work out its direction, and the sum of
/// the column is the balance.
/// </summary>
public class SupplierTransaction : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }

    public Guid SupplierId { get; private set; }

    /// <summary>The branch whose statement surfaces this row.</summary>
    public Guid BranchId { get; private set; }

    /// <summary>The supplier's own counter, assigned when the row is stamped.</summary>
    public long Sequence { get; private set; }

    public string Type { get; private set; } = string.Empty;

    /// <summary>Whole piasters, signed by direction for this type. Never zero — a row
    /// that moved nothing is not booked at all.</summary>
    public long Amount { get; private set; }

    /// <summary>The supplier's balance once this row was applied.</summary>
    public long BalanceAfter { get; private set; }

    /// <summary>What kind of document raised the row.</summary>
    public string? DocumentType { get; private set; }

    public Guid? DocumentId { get; private set; }

    /// <summary>
    /// The supplier-side identifier the row settles against — an invoice number, a
    /// credit-note number, a receipt number. Null for a payment made on account, which
    /// settles whichever document is next due.
    /// </summary>
    public string? SupplierReference { get; private set; }

    public string? PaymentSource { get; private set; }

    public Guid? PaymentMethodId { get; private set; }

    /// <summary>
    /// The till a drawer payment came out of. Null for an external payment and for
    /// every other row type. Lets a payment be traced back to the shift that paid it
    /// without holding a foreign key to a table the supplier ledger does not own.
    /// </summary>
    public Guid? ShiftId { get; private set; }

    /// <summary>
    /// The cash movement that took the money out of the drawer, when the shift module
    /// recorded one. Null where it is switched off.
    /// </summary>
    public Guid? CashMovementId { get; private set; }

    public string? IdempotencyKey { get; private set; }

    public string? Notes { get; private set; }

    public Guid CreatedByUserId { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private SupplierTransaction() { }

    public static SupplierTransaction Create(
        Guid tenantId,
        Guid supplierId,
        Guid branchId,
        long sequence,
        string type,
        long amount,
        long balanceAfter,
        Guid createdByUserId,
        DateTime createdAtUtc,
        string? documentType = null,
        Guid? documentId = null,
        string? supplierReference = null,
        string? paymentSource = null,
        Guid? paymentMethodId = null,
        Guid? shiftId = null,
        Guid? cashMovementId = null,
        string? idempotencyKey = null,
        string? notes = null)
    {
        // The sign is checked before anything is built. Sequence and balanceAfter are taken from
        // the caller, so this entity never checks that the balance follows from the previous row.
        EnsureSign(type, amount);

        return new SupplierTransaction
        {
            TenantId = tenantId,
            SupplierId = supplierId,
            BranchId = branchId,
            Sequence = sequence,
            Type = type,
            Amount = amount,
            BalanceAfter = balanceAfter,
            CreatedByUserId = createdByUserId,
            CreatedAt = createdAtUtc,
            DocumentType = documentType,
            DocumentId = documentId,
            SupplierReference = string.IsNullOrWhiteSpace(supplierReference)
                ? null
                : supplierReference.Trim(),
            PaymentSource = paymentSource,
            PaymentMethodId = paymentMethodId,
            ShiftId = shiftId,
            CashMovementId = cashMovementId,
            IdempotencyKey = idempotencyKey,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim()
        };
    }

    /// <summary>
    /// Fails closed on a row whose stated type and stated sign disagree, because that
    /// is exactly the shape of a posting bug — a credit sent down the debit column — and it
    /// would carry the wrong way along every statement and every total built on top of it.
    /// </summary>
    public static void EnsureSign(string type, long amount)
    {
        // Any type not listed here, including different casing, is invalid whatever its amount,
        // because the match on the strings is exact.
        var valid = type switch
        {
            SupplierTransactionTypes.Purchase or SupplierTransactionTypes.Refund => amount > 0,
            SupplierTransactionTypes.Payment or SupplierTransactionTypes.Return => amount < 0,
            // Either sign is accepted for these two, but never zero.
            SupplierTransactionTypes.OpeningBalance or SupplierTransactionTypes.Adjustment => amount != 0,
            _ => false
        };

        if (!valid)
            throw new DomainException(
                "SUPPLIER_LEDGER_SIGN_INVALID",
                $"A {type} row cannot carry {amount} piasters.")
            {
                Details = new { Type = type, Amount = amount }
            };
    }

    /// <summary>
    /// Restates an opening balance without adding a row.
    ///
    /// An opening balance is the reconciliation baseline a branch brings across when it
    /// goes live. Booking it as a row rather than a field keeps every balance a
    /// statement shows tied to something that can be walked back to its source — but it
    /// must stay editable while the branch is still settling in, or every mistake on the
    /// day it went live is welded in with no way out.
    ///
    /// No other type of row is ever revised.
    /// </summary>
    public void ReviseOpeningBalance(long amount, DateTime createdAtUtc, string? notes)
    {
        // Only the type is checked here. The rule that nothing else may have been booked yet has
        // to be enforced by the caller.
        if (Type != SupplierTransactionTypes.OpeningBalance)
            throw new DomainException(
                "SUPPLIER_OPENING_BALANCE_LOCKED",
                "Only an opening balance can be changed, and only before anything else is booked.");

        EnsureSign(Type, amount);

        Amount = amount;
        // The balance after is set to the amount itself. That is correct only while this is the
        // first and only row, where opening balance plus nothing equals the amount. The supplier's
        // CurrentBalance is not touched here.
        BalanceAfter = amount;
        // CreatedAt is overwritten, so the row shows the date of its last revision, not the date
        // it was first booked.
        CreatedAt = createdAtUtc;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
    }
}
