/*
 * Rebuilds the response for a repeated cash-movement create by reading the already saved movement
 * by id and mapping it to a CashMovementDto, so nothing new is written.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Domain.Shifts.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Common.Idempotency;

/// <summary>
/// CashMovement-create replay: reloads the saved movement and projects it
/// to its DTO, with no clock read.
/// </summary>
public sealed class CashMovementTillWriteReplay : ITillWriteReplay<CashMovementDto>
{
    private readonly ITenantDbContext _db;

    public CashMovementTillWriteReplay(ITenantDbContext db) => _db = db;

    public async Task<CashMovementDto> ReplayAsync(Guid resultId, CancellationToken ct)
    {
        // The read is untracked, so the replay leaves the context unchanged; an unknown id throws
        // NotFoundException rather than returning null.
        var m = await _db.CashMovements
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.Id == resultId, ct)
            ?? throw new NotFoundException(nameof(CashMovement), resultId);

        return new CashMovementDto(m.Id, m.ShiftId, m.Type, m.Amount, m.Reason,
            m.CreatedByUserId, m.CreatedAt, m.TerminalId);
    }
}
