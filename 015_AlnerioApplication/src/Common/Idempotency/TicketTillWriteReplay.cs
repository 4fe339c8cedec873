using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.POS.Aggregates;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Common.Idempotency;

/// <summary>
/// Ticket-create replay: checks the ticket exists, then reloads and maps it —
/// no <c>Update</c> call. The existence check applies no void filter, so a
/// ticket voided after the original request still replays.
/// </summary>
public sealed class TicketTillWriteReplay : ITillWriteReplay<TicketDto>
{
    private readonly ITenantDbContext _db;

    public TicketTillWriteReplay(ITenantDbContext db) => _db = db;

    public async Task<TicketDto> ReplayAsync(Guid resultId, CancellationToken ct)
    {
        // No-tracking existence check keeps the replay read-only; no void filter here, so voided
        // tickets still replay.
        var exists = await _db.Tickets
            .AsNoTracking()
            .AnyAsync(t => t.Id == resultId, ct);
        // A stored key whose ticket row is gone reports not-found rather than re-running the
        // original write.
        if (!exists)
            throw new NotFoundException(nameof(Ticket), resultId);

        // Reloading through the shared mapper makes a replay return the same DTO shape as the
        // first call.
        return await TicketOperations.ReloadAndMapAsync(_db, resultId, ct);
    }
}
