/*
 * Models a cash drawer shift that opens with a starting balance, collects cash-in and cash-out
 * movements while open, and closes once against a counted amount. Open checks that the scope and
 * drawer till fit together and raises an opened event. Close totals the movements, works out
 * expected cash and the variance, and raises a closed event. The Status string controls which
 * calls are allowed: AddCashMovement and Close need an open shift, and RecordZReport needs a
 * closed shift and succeeds only once.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Shifts.Entities;
using Alnerio.Domain.Shifts.Events;

namespace Alnerio.Domain.Shifts.Aggregates;

public class Shift : AggregateRoot, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; private set; }
    public Guid? TerminalId { get; private set; }
    public ShiftScope Scope { get; private set; }
    /// <summary>
    /// Holds Guid.Empty for branch-wide shifts, because Open stores drawerTerminalId ?? Guid.Empty;
    /// DrawerTerminalId below turns that back into null.
    /// </summary>
    public Guid DrawerTerminalKey { get; private set; }

    public Guid? DrawerTerminalId =>
        Scope == ShiftScope.Terminal ? DrawerTerminalKey : null;
    public Guid UserId { get; private set; }
    public DateTime OpenedAt { get; private set; }
    public DateTime? ClosedAt { get; private set; }
    public decimal OpeningBalance { get; private set; }
    /// <summary>
    /// Stays 0 from Open until Close computes it.
    /// </summary>
    public decimal ExpectedCash { get; private set; }
    public decimal? ActualCash { get; private set; }
    /// <summary>
    /// Counted minus expected, so a negative value means the drawer is short.
    /// </summary>
    public decimal? Variance { get; private set; }
    public string Status { get; private set; } = "Open";
    public string? Notes { get; private set; }

    /// <summary>
    /// The Z-report snapshot of a closed shift. Set once and never rewritten.
    /// Null while the shift is open or when no snapshot was recorded.
    /// </summary>
    public string? ZReportSnapshot { get; private set; }

    private readonly List<CashMovement> _cashMovements = new();
    public IReadOnlyList<CashMovement> CashMovements => _cashMovements.AsReadOnly();

    private Shift() { } // For EF Core

    public static Shift Open(
        Guid tenantId,
        Guid branchId,
        Guid userId,
        decimal openingBalance,
        Guid? terminalId = null,
        ShiftScope scope = ShiftScope.Branch,
        Guid? drawerTerminalId = null)
    {
        if (openingBalance < 0)
            throw new DomainException("SHIFT_NEGATIVE_BALANCE", "Opening balance cannot be negative.");

        // Terminal scope needs a non-empty drawer id and Branch scope allows none, so
        // DrawerTerminalKey is Guid.Empty only for branch shifts.
        if (scope == ShiftScope.Terminal && (drawerTerminalId is null || drawerTerminalId == Guid.Empty))
            throw new ArgumentException("A per-till shift needs its drawer till.", nameof(drawerTerminalId));

        if (scope == ShiftScope.Branch && drawerTerminalId.HasValue)
            throw new ArgumentException("A branch-wide shift has no drawer till.", nameof(drawerTerminalId));

        var shift = new Shift
        {
            TenantId = tenantId,
            BranchId = branchId,
            UserId = userId,
            TerminalId = terminalId,
            Scope = scope,
            DrawerTerminalKey = drawerTerminalId ?? Guid.Empty,
            Status = "Open",
            OpenedAt = DateTime.UtcNow,
            OpeningBalance = openingBalance,
            ExpectedCash = 0
        };

        shift.RaiseDomainEvent(new ShiftOpenedDomainEvent(
            shift.Id, tenantId, branchId, userId, openingBalance, shift.DrawerTerminalId));
        return shift;
    }

    public void Close(decimal actualCash, decimal cashSales, string? notes = null)
    {
        EnsureOpen();

        // Only "CashIn" and "CashOut" can occur, because AddCashMovement rejects other types;
        // cashSales comes from the caller and is not derived here.
        var cashInTotal = _cashMovements.Where(c => c.Type == "CashIn").Sum(c => c.Amount);
        var cashOutTotal = _cashMovements.Where(c => c.Type == "CashOut").Sum(c => c.Amount);

        // Example: opening 100, cash sales 250, cash-in 50 and cash-out 30 give expected 370; a
        // count of 365 then gives variance -5.
        var expectedCash = OpeningBalance + cashSales + cashInTotal - cashOutTotal;

        Status = "Closed";
        ClosedAt = DateTime.UtcNow;
        ExpectedCash = expectedCash;
        ActualCash = actualCash;
        Variance = actualCash - expectedCash;
        Notes = notes;

        RaiseDomainEvent(new ShiftClosedDomainEvent(
            Id, TenantId, BranchId, UserId, expectedCash, actualCash, Variance.Value, DrawerTerminalId));
    }

    /// <summary>
    /// Records the Z-report snapshot once the shift has closed.
    /// </summary>
    public void RecordZReport(string snapshot)
    {
        if (Status != "Closed")
            throw new InvalidOperationException("Only a closed shift has a Z-report snapshot.");

        // A snapshot is written once, and any later call throws, even with the same text.
        if (ZReportSnapshot is not null)
            throw new InvalidOperationException("A closed shift's Z-report is never rewritten.");

        if (string.IsNullOrWhiteSpace(snapshot))
            throw new ArgumentException("A Z-report snapshot cannot be empty.", nameof(snapshot));

        ZReportSnapshot = snapshot;
    }

    public CashMovement AddCashMovement(
        string type, decimal amount, string reason, Guid userId, Guid? terminalId = null)
    {
        EnsureOpen();

        if (type != "CashIn" && type != "CashOut")
            throw new DomainException("SHIFT_INVALID_MOVEMENT_TYPE", "Type must be 'CashIn' or 'CashOut'.");
        if (amount <= 0)
            throw new DomainException("SHIFT_INVALID_AMOUNT", "Amount must be positive.");

        // The movement takes this shift's TenantId and Id; its own terminalId is optional and
        // separate from the shift's.
        var movement = new CashMovement(TenantId, Id, type, amount, reason, userId, terminalId);
        _cashMovements.Add(movement);
        return movement;
    }

    private void EnsureOpen()
    {
        if (Status == "Closed")
            throw new DomainException("SHIFT_CLOSED", "Cannot modify a closed shift.");
    }
}
