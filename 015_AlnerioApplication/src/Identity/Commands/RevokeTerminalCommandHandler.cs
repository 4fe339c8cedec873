/*
 * Revokes a terminal of the current tenant: it loads the terminal, takes a branch lock, rejects
 * the request with a DomainException when an active terminal's drawer still has an open shift and
 * the request does not confirm, then deactivates and saves the terminal. Database work runs in a
 * transaction the handler opens only when none is already current. The device-host revocation is
 * called only after the save, and after the commit when this handler opened the transaction.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Shifts;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Shifts;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Alnerio.Application.Identity.Commands;

public class RevokeTerminalCommandHandler : IRequestHandler<RevokeTerminalCommand, Unit>
{
    private readonly ICurrentTenantService              _tenant;
    private readonly ITenantDbContext                   _db;
    private readonly IDeviceHostRevoker                 _hostRevoker;
    private readonly IBusinessCalendarProvider          _calendar;

    public RevokeTerminalCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IDeviceHostRevoker hostRevoker,
        IBusinessCalendarProvider calendar)
    {
        _tenant = tenant;
        _db = db;
        _hostRevoker = hostRevoker;
        _calendar = calendar;
    }

    public async Task<Unit> Handle(RevokeTerminalCommand request, CancellationToken ct)
    {
        // Matching on TenantId as well as Id means another tenant's terminal is reported as not
        // found.
        var terminal = await _db.Terminals
            .FirstOrDefaultAsync(
                t => t.Id == request.TerminalId && t.TenantId == _tenant.TenantId,
                ct)
            ?? throw new NotFoundException(nameof(Terminal), request.TerminalId);

        // When a caller already holds a transaction, tx stays null and committing is left to that
        // caller; await using disposes only a transaction this handler began.
        await using var tx = _db.Database.CurrentTransaction == null
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;

        // The lock is taken before the open-shift query, so the check and the deactivation both
        // run after it in the same transaction.
        await ShiftDrawers.LockBranchAsync(_db, terminal.BranchId, ct);

        // An inactive terminal, or a request with ConfirmOpenShift set, skips the check; the open
        // shift itself is never closed here.
        if (terminal.IsActive && !request.ConfirmOpenShift)
        {
            var conflict = await _db.Shifts
                .AsNoTracking()
                .Where(s => s.BranchId == terminal.BranchId
                         && s.Scope == ShiftScope.Terminal
                         && s.DrawerTerminalKey == terminal.Id
                         && s.Status == "Open")
                .GroupJoin(
                    _db.UserProfiles.AsNoTracking(),
                    s => s.UserId,
                    u => u.Id,
                    (s, users) => new { s, users })
                .SelectMany(
                    h => h.users.DefaultIfEmpty(),
                    (h, u) => new
                    {
                        shiftId = h.s.Id,
                        openedAt = h.s.OpenedAt,
                        openedByName = u != null ? u.FullName : null
                    })
                .FirstOrDefaultAsync(ct);

            if (conflict != null)
            {
                // The business calendar's IANA zone is sent in Details alongside openedAt.
                var tz = (await _calendar.GetAsync(ct)).IanaZoneId();
                throw new DomainException(
                    "TERMINAL_HAS_OPEN_SHIFT",
                    $"The drawer of '{terminal.Name}' has an open shift. Confirm to revoke the till anyway — the shift stays open and can be closed from the shift history.")
                {
                    Details = new
                    {
                        shiftId = conflict.shiftId,
                        openedAt = conflict.openedAt,
                        openedByName = conflict.openedByName,
                        terminalName = terminal.Name,
                        tz
                    }
                };
            }
        }

        terminal.Deactivate();

        await _db.SaveChangesAsync(ct);

        if (tx != null)
            await tx.CommitAsync(ct);

        // Runs after the save; if this throws, a commit made by this handler is not rolled back.
        await _hostRevoker.RevokeAsync(
            _tenant.TenantId,
            DeviceHostIds.ForTerminal(terminal.Id),
            ct);

        return Unit.Value;
    }
}
