/*
 * Records a cash movement against a shift. The handler loads the shift, checks that the current
 * session may use it, then opens a transaction. If the shift is open, it pins the shift and
 * re-reads it. It builds the movement through the shift aggregate, adds and claims it, then saves
 * and commits. Logging and mapping the movement to a DTO happen only after the commit.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Idempotency;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Domain.Shifts.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Shifts.Commands;

public class CashMovementCommandHandler : IRequestHandler<CashMovementCommand, CashMovementDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly TillWriteKeys _tillWriteKeys;
    private readonly ILogger<CashMovementCommandHandler> _logger;

    public CashMovementCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        TillWriteKeys tillWriteKeys,
        ILogger<CashMovementCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _tillWriteKeys = tillWriteKeys;
        _logger = logger;
    }

    public async Task<CashMovementDto> Handle(CashMovementCommand request, CancellationToken ct)
    {
        // The shift stays untracked. Only the movement added below is written by the save.
        var shift = await _db.Shifts.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == request.ShiftId, ct);
        // A missing shift fails here, before any transaction is opened.
        if (shift is null)
            throw new NotFoundException(nameof(Shift), request.ShiftId);
        await ShiftDrawers.EnsureSessionMayUseShiftAsync(_db, _tenant, shift, ct);

        // `await using` disposes the transaction on every exit. An exception before CommitAsync
        // leaves nothing committed.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // An open shift is pinned before the movement is recorded; the shift
        // is then re-read so the aggregate we record the movement against
        // carries the fresh row version.
        if (shift.Status == "Open")
        {
            await ShiftPayments.PinOpenShiftAsync(_db, shift.Id, ct);
            // FirstAsync is used because the row was just found. The re-read replaces the copy
            // loaded before the pin.
            shift = await _db.Shifts.AsNoTracking().FirstAsync(s => s.Id == request.ShiftId, ct);
        }

        // The movement is stamped with the current user and terminal, not with values from the
        // request.
        var cashMovement = shift.AddCashMovement(
            request.Type,
            request.Amount,
            request.Reason,
            _tenant.UserId,
            _tenant.TerminalId);

        _db.CashMovements.Add(cashMovement);
        // The movement's id is claimed before the save, while the transaction is still open.
        _tillWriteKeys.Claim(cashMovement.Id);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);

        _logger.LogInformation(
            "{Type} of {Amount} recorded on shift {ShiftId} (terminal {TerminalId})",
            request.Type, request.Amount, request.ShiftId, _tenant.TerminalId);

        // The DTO is built from the movement entity, so CreatedAt and CreatedByUserId come from
        // the aggregate.
        return new CashMovementDto(
            cashMovement.Id,
            cashMovement.ShiftId,
            cashMovement.Type,
            cashMovement.Amount,
            cashMovement.Reason,
            cashMovement.CreatedByUserId,
            cashMovement.CreatedAt,
            cashMovement.TerminalId);
    }
}
