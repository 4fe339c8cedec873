using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Idempotency;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Application.Shifts.Mapping;
using Alnerio.Domain.Common;
using Alnerio.Domain.Shifts;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Shifts.Commands;

public record CloseShiftCommand(
    Guid ShiftId,
    decimal ActualCash,
    string? Notes,
    bool ConfirmOtherTerminal = false)
    : IRequest<ShiftDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "shift:close";
}

public class CloseShiftCommandHandler : IRequestHandler<CloseShiftCommand, ShiftDto>
{
    private readonly IShiftRepository _shiftRepository;
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IPublisher _publisher;
    private readonly ILogger<CloseShiftCommandHandler> _logger;

    public CloseShiftCommandHandler(
        IShiftRepository shiftRepository,
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IPublisher publisher,
        ILogger<CloseShiftCommandHandler> logger)
    {
        _shiftRepository = shiftRepository;
        _tenant = tenant;
        _db = db;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task<ShiftDto> Handle(CloseShiftCommand request, CancellationToken ct)
    {
        // A close can lose a claim to a concurrent writer and EF reports a
        // concurrency failure. A failed attempt commits nothing, so retrying
        // is safe. Inside an ambient transaction the caller owns the retry,
        // so close once.
        if (_db.Database.CurrentTransaction is not null)
            return await CloseOnceAsync(request, ct);

        // Attempts run 1 to 5; the fifth concurrency failure is rethrown through
        // DocumentNumberRetry.Exhausted.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await CloseOnceAsync(request, ct);
            }
            catch (DbUpdateConcurrencyException ex)
            {
                // Clears tracked entities from the failed attempt so the next one reloads fresh
                // rows instead of reusing stale versions.
                _db.ChangeTracker.Clear();
                if (attempt >= 5)
                    throw DocumentNumberRetry.Exhausted(_logger, ex, "Shift close");
                _logger.LogInformation(
                    "Shift {ShiftId} close lost a claim to a concurrent writer; retrying ({Attempt})",
                    request.ShiftId, attempt);
            }
        }
    }

    private async Task<ShiftDto> CloseOnceAsync(CloseShiftCommand request, CancellationToken ct)
    {
        // The whole close (lock, Z snapshot, claims) runs in one transaction
        // so the lock holds until the close commits and is released on
        // failure. Inside the caller's transaction no new one is started.
        var ownTx = _db.Database.CurrentTransaction is null
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;
        try
        {
        // Finalise the shift's payment figures under a lock (see
        // ShiftPayments.LockForCloseAsync) BEFORE the shift loads.
        var locked = await ShiftPayments.LockForCloseAsync(_db, request.ShiftId, ct);

        var shift = await _shiftRepository.GetByIdWithMovementsAsync(request.ShiftId, ct);
        if (shift is null)
            throw new NotFoundException(nameof(Shift), request.ShiftId);
        // Checked after the not-found check, so a missing shift reports NotFound rather than
        // SHIFT_CLOSED.
        if (!locked)
            throw new DomainException("SHIFT_CLOSED", "Cannot modify a closed shift.");

        // Closing a shared-drawer shift takes the branch drawer lock.
        if (shift.Scope == ShiftScope.Branch)
            await ShiftDrawers.LockBranchAsync(_db, shift.BranchId, ct);

        // Only the terminal holding the drawer (a per-till shift's drawer till, the till that
        // opened a branch-wide shift) may close the shift without explicit confirmation; another
        // terminal must confirm it.
        var drawerTill = shift.Scope == ShiftScope.Branch
            ? shift.TerminalId
            : shift.DrawerTerminalKey;
        // A null drawer till skips the check, so any terminal may close such a shift without
        // confirming.
        if (drawerTill is not null && drawerTill != _tenant.TerminalId
            && !request.ConfirmOtherTerminal)
        {
            var openedName = await _db.Terminals.AsNoTracking()
                .Where(t => t.Id == drawerTill.Value)
                .Select(t => t.Name)
                .FirstOrDefaultAsync(ct);
            // terminalName goes in Details so the client can name the other terminal; it is null
            // when the terminal row is missing.
            throw new DomainException(
                "SHIFT_CLOSE_FROM_OTHER_TERMINAL",
                openedName is null
                    ? "This shift was opened on another terminal. Confirm to close it from here."
                    : $"This shift was opened on '{openedName}'. Confirm to close it from here.")
            {
                Details = new { terminalName = openedName }
            };
        }

        // This shift's cash-sale totals are read inside the close lock.
        var cashSales = await ShiftPayments.CashTakenAsync(_db, shift, ct);
        // Voids THIS shift settles are claimed (stamped to this shift)
        // before the Z computes.
        if (await ShiftPayments.ClaimVoidsAsync(_db, shift, ct) > 0)
            await _db.SaveChangesAsync(ct);
        // Payments settled without a drawer are claimed into this shift.
        await ShiftPayments.ClaimNoDrawerPaymentsAsync(_db, shift, ct);
        // Close needs the cash-sale total read under the lock; the expected cash and variance come
        // from it.
        shift.Close(request.ActualCash, cashSales, request.Notes);

        // Snapshot the Z figures BEFORE the final save, so closing and the
        // persisted report occur in one write.
        var report = await ZReportCalculator.ComputeAsync(_db, shift, ct,
            markReported: true, includeUnclaimed: true);
        shift.RecordZReport(ZReportCalculator.WriteSnapshot(report));

        // Events are copied and cleared before the save so they are published once, only after the
        // commit.
        var domainEvents = shift.DomainEvents.ToList();
        shift.ClearDomainEvents();

        await _db.SaveChangesAsync(ct);

        if (ownTx is not null)
            await ownTx.CommitAsync(ct);
        // Publishing follows the commit; inside a caller's transaction it runs before that caller
        // commits.
        foreach (var domainEvent in domainEvents)
            await _publisher.Publish(domainEvent, ct);

        _logger.LogInformation(
            "Shift {ShiftId} closed by terminal {TerminalId}. Expected: {Expected}, Actual: {Actual}, Variance: {Variance}",
            shift.Id, _tenant.TerminalId, shift.ExpectedCash, request.ActualCash, shift.Variance);

        var dto = ShiftMapper.ToDto(shift);
        // Without reports:view the drawer figures are redacted from the returned DTO; the stored
        // close is the same either way.
        return _tenant.HasPermission("reports:view") ? dto : ShiftMapper.RedactDrawerFigures(dto);
        }
        finally
        {
            // Disposing an uncommitted transaction rolls it back, releasing the locks when any
            // step throws.
            if (ownTx is not null) await ownTx.DisposeAsync();
        }
    }
}
