using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Decides what a <see cref="DbUpdateException"/> while adding a <c>TicketTimer</c> means, by which
/// unique index was hit.
/// </summary>
public interface ITimerCollisionDetector
{
    /// <summary>
    /// True when the same station already holds an ongoing timer. Postgres: error 23505 against the
    /// filtered partial index. SQL Server 2022, the default back end, or any other provider: false;
    /// the handler re-reads the device's baseline instead.
    /// </summary>
    bool IsStationCollision(DbUpdateException exception);

    /// <summary>
    /// True when the write lost the race to its own idempotency key, so an identical write already
    /// won under a concurrent transaction. Same scoping as <see cref="IsStationCollision"/>.
    /// </summary>
    bool IsIdempotencyCollision(DbUpdateException exception);
}
