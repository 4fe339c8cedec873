/*
 * Tenant-scoped customer account whose balance changes only through its ledger methods. Each one
 * rejects an invalid amount, applies it to CurrentBalance, stamps UpdatedAt, then appends and
 * returns a CustomerTransaction holding the new balance. Charges raise the balance, refunds and
 * payments lower it, and adjustments move it either way. Name and phone are trimmed and must not
 * be blank, while Address, Notes, Tags and TenantId stay publicly settable without checks.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Customers.Entities;
using Alnerio.Domain.Customers.Enums;

namespace Alnerio.Domain.Customers.Aggregates;

public class Customer : Common.AggregateRoot, Common.Interfaces.ITenantScoped
{
    public Guid TenantId { get; set; }
    public string Name { get; private set; } = string.Empty;
    public string Phone { get; private set; } = string.Empty;
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public string? Tags { get; set; }
    public long CurrentBalance { get; private set; }
    public bool IsActive { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime UpdatedAt { get; private set; }

    /// <summary>
    /// Ledger rows are appended in call order by the methods below, and callers get a read-only
    /// view.
    /// </summary>
    private readonly List<CustomerTransaction> _transactions = [];
    public IReadOnlyList<CustomerTransaction> Transactions => _transactions.AsReadOnly();

    private Customer() { }

    /// <summary>
    /// Id comes from the base constructor's Guid.NewGuid, so transactions recorded right after
    /// creation already carry a non-empty CustomerId; the balance starts at zero and the customer
    /// starts active.
    /// </summary>
    public static Customer Create(Guid tenantId, string name, string phone)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new DomainException(
                "CUSTOMER_NAME_REQUIRED",
                "Customer name is required.");
        }

        if (string.IsNullOrWhiteSpace(phone))
        {
            throw new DomainException(
                "CUSTOMER_PHONE_REQUIRED",
                "Customer phone is required.");
        }

        return new Customer
        {
            TenantId = tenantId,
            Name = name.Trim(),
            Phone = phone.Trim(),
            CurrentBalance = 0,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Both blank checks run before any assignment, so a rejected update leaves name, phone and
    /// UpdatedAt unchanged.
    /// </summary>
    public void Update(string name, string phone)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new DomainException(
                "CUSTOMER_NAME_REQUIRED",
                "Customer name is required.");
        }

        if (string.IsNullOrWhiteSpace(phone))
        {
            throw new DomainException(
                "CUSTOMER_PHONE_REQUIRED",
                "Customer phone is required.");
        }

        Name = name.Trim();
        Phone = phone.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only clears IsActive and stamps UpdatedAt; the ledger methods below do not read IsActive.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public CustomerTransaction ChargeToAccount(
        long amount,
        Guid ticketId,
        Guid? shiftId,
        Guid branchId,
        Guid userId)
    {
        if (amount <= 0)
        {
            throw new DomainException(
                "CHARGE_AMOUNT_INVALID",
                "Charge amount must be positive.");
        }

        // The balance is updated before the row is built so BalanceAfter holds the new value: a
        // balance of 100 and a charge of 40 give BalanceAfter 140.
        CurrentBalance += amount;
        UpdatedAt = DateTime.UtcNow;

        var transaction = new CustomerTransaction(
            TenantId, Id, TransactionType.Charge, amount, CurrentBalance,
            userId, branchId, ticketId, shiftId);

        _transactions.Add(transaction);
        return transaction;
    }

    public CustomerTransaction RefundToAccount(
        long amount,
        Guid ticketId,
        Guid? shiftId,
        Guid branchId,
        Guid userId,
        string? notes = null)
    {
        if (amount <= 0)
        {
            throw new DomainException(
                "REFUND_AMOUNT_INVALID",
                "Refund amount must be positive.");
        }

        // There is no floor at zero: a balance of 30 and a refund of 50 leave -20, stored as
        // BalanceAfter.
        CurrentBalance -= amount;
        UpdatedAt = DateTime.UtcNow;

        var transaction = new CustomerTransaction(
            TenantId, Id, TransactionType.Refund, amount, CurrentBalance,
            userId, branchId, ticketId, shiftId, notes: notes);

        _transactions.Add(transaction);
        return transaction;
    }

    public CustomerTransaction CollectPayment(
        long amount,
        Guid paymentMethodId,
        Guid branchId,
        Guid userId,
        Guid? shiftId = null,
        Guid? ticketId = null,
        string? notes = null)
    {
        if (amount <= 0)
        {
            throw new DomainException(
                "PAYMENT_AMOUNT_INVALID",
                "Payment amount must be positive.");
        }

        // Payments subtract like refunds but also record the payment method; ticket and shift are
        // optional here, while charges and refunds need a ticket.
        CurrentBalance -= amount;
        UpdatedAt = DateTime.UtcNow;

        var transaction = new CustomerTransaction(
            TenantId, Id, TransactionType.Payment, amount, CurrentBalance,
            userId, branchId, ticketId, shiftId, paymentMethodId, notes);

        _transactions.Add(transaction);
        return transaction;
    }

    public CustomerTransaction AdjustBalance(
        long amount,
        string notes,
        Guid userId,
        Guid branchId)
    {
        // The amount is signed, positive to raise the balance and negative to lower it; only zero
        // is rejected, and a reason in notes is required.
        if (amount == 0)
        {
            throw new DomainException(
                "ADJUSTMENT_AMOUNT_ZERO",
                "Adjustment amount cannot be zero.");
        }

        if (string.IsNullOrWhiteSpace(notes))
        {
            throw new DomainException(
                "ADJUSTMENT_NOTES_REQUIRED",
                "Notes are required for adjustments.");
        }

        CurrentBalance += amount;
        UpdatedAt = DateTime.UtcNow;

        // Amount is stored unsigned, so direction shows only by comparing BalanceAfter with the
        // prior balance: balance 200 and adjustment -50 give Amount 50 and BalanceAfter 150.
        var transaction = new CustomerTransaction(
            TenantId, Id, TransactionType.Adjustment, Math.Abs(amount), CurrentBalance,
            userId, branchId, notes: notes);

        _transactions.Add(transaction);
        return transaction;
    }
}
