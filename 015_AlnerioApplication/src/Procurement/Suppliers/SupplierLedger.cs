using Alnerio.Domain.Common;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>
/// A proposal for one append to a supplier's account. The ledger assigns the
/// sequence and the balance, and the append carries the timestamp, so a caller cannot
/// supply them per entry — it can only describe what happened.
/// </summary>
public sealed record SupplierLedgerEntry(
    string Type,
    long Amount,
    string? DocumentType = null,
    Guid? DocumentId = null,
    string? SupplierReference = null,
    string? PaymentSource = null,
    Guid? PaymentMethodId = null,
    Guid? ShiftId = null,
    Guid? CashMovementId = null,
    string? IdempotencyKey = null,
    string? Notes = null);

/// <summary>
/// Inspects the supplier's running balance and the balance the entries about to land on it
/// would leave behind, and throws if the posting must not happen.
/// </summary>
public delegate void SupplierLedgerGuard(long balanceBefore, long balanceAfter);

/// <summary>
/// Guards throw to stop a posting; they run before any movement is added, so a rejection leaves
/// nothing tracked.
/// </summary>
public static class SupplierLedgerGuards
{
    /// <summary>
    /// A return or a direct refund may bring the supplier's balance up to zero and no further —
    /// the supplier cannot refund more than they owe.
    /// </summary>
    public static void RefundWithinCredit(long balanceBefore, long balanceAfter)
    {
        // A negative balance is what the supplier owes us; zero is allowed, so a refund that
        // exactly clears the credit passes.
        if (balanceAfter > 0)
        {
            throw new DomainException(
                "SUPPLIER_REFUND_EXCEEDS_CREDIT",
                "The supplier does not owe us that much. Nothing was recorded.")
            {
                Details = new { availableEgp = Alnerio.Domain.Common.SharedKernel.Piasters.ToEgp(Math.Max(0, -balanceBefore)) }
            };
        }
    }
}

/// <summary>
/// The supplier's append-only account. The current balance is only a
/// running denormalization over the movements; the account's truth is the movements
/// themselves.
/// </summary>
public static class SupplierLedger
{
    /// <summary>
    /// Appends one movement per entry, numbered by the per-supplier sequence and carrying
    /// the running balance. Concurrency is arbitrated by the supplier row's advance — a
    /// second writer running at the same time sees the sequence it read already moved on and
    /// the advance matches nothing — so two concurrent writers cannot derive the same
    /// sequence number.
    /// </summary>
    public static async Task<List<SupplierTransaction>> AppendAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid supplierId,
        Guid branchId,
        Guid userId,
        DateTime createdAtUtc,
        IReadOnlyList<SupplierLedgerEntry> entries,
        CancellationToken ct,
        SupplierLedgerGuard? guard = null)
    {
        // Read without tracking; the supplier row is written only by the conditional update below,
        // never through the change tracker.
        var current = await db.Suppliers.AsNoTracking()
            .Where(s => s.Id == supplierId && s.TenantId == tenantId)
            .Select(s => new { s.CurrentBalance, s.LedgerSequence })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(Supplier), supplierId);
        // The sequence and balance as read; the conditional update below only matches while the
        // row still holds both, so they are kept apart from the running copies advanced in the
        // loop.
        var readSequence = current.LedgerSequence;
        var readBalance = current.CurrentBalance;

        // The guard sees the total of all entries at once, not each step. A refund of 300 then a
        // charge of 200 on a balance of -150 ends at -50 and passes, although the running balance
        // reaches 150 in between.
        guard?.Invoke(readBalance, readBalance + entries.Sum(e => e.Amount));

        var sequence = readSequence;
        var balance = readBalance;
        var transactions = new List<SupplierTransaction>(entries.Count);
        foreach (var entry in entries)
        {
            // Sequence numbers are consecutive from the stored value: with a stored sequence of 7
            // and three entries, the movements get 8, 9 and 10.
            sequence++;
            // Each movement carries the balance after itself, so the last one equals the balance
            // written to the supplier row.
            balance += entry.Amount;
            var transaction = SupplierTransaction.Create(
                tenantId,
                supplierId,
                branchId,
                sequence,
                entry.Type,
                entry.Amount,
                balance,
                userId,
                createdAtUtc,
                entry.DocumentType,
                entry.DocumentId,
                entry.SupplierReference,
                entry.PaymentSource,
                entry.PaymentMethodId,
                entry.ShiftId,
                entry.CashMovementId,
                entry.IdempotencyKey,
                entry.Notes);
            // Movements are only added to the context here; they are written when the caller
            // saves, while the supplier row update below runs against the database immediately.
            db.SupplierTransactions.Add(transaction);
            transactions.Add(transaction);
        }

        // The match on both the read sequence and the read balance is what detects a concurrent
        // append.
        var affected = await db.Suppliers
            .Where(s => s.Id == supplierId && s.LedgerSequence == readSequence
                && s.CurrentBalance == readBalance)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.LedgerSequence, sequence)
                .SetProperty(x => x.CurrentBalance, balance),
                ct);
        // Zero rows means another writer moved the sequence or balance first. The added movements
        // are still tracked, so the caller must not save this context after this throw.
        if (affected != 1)
        {
            throw new DomainException(
                "CONCURRENCY_CONFLICT",
                "This supplier's account changed at the same time. Nothing was saved — try again.");
        }

        return transactions;
    }
}
