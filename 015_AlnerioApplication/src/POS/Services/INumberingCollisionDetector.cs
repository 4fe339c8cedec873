using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Decides whether a <see cref="DbUpdateException"/> from persisting a ticket is a write collision
/// on the per-branch ticket-number unique index.
/// </summary>
public interface INumberingCollisionDetector
{
    /// <summary>
    /// True when the SQL Server error is 2601/2627 (and the inner exception doesn't name a different
    /// index) or Postgres error 23505 against the ticket-number index. The default back end,
    /// SQL Server 2022, lands here; Postgres is opt-in through SERVER_PROVIDER=postgres.
    /// </summary>
    bool IsNumberingCollision(DbUpdateException exception);
}
