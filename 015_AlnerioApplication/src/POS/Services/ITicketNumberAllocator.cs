using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Allocates printed ticket numbers against a configured numbering scope.
/// A scope's counter is either seeded from the existing ids (first use) or
/// advanced atomically, so multiple registers (tablets) never hand out the same
/// number — allocation runs in its own transaction and locks the scope row.
/// </summary>
public interface ITicketNumberAllocator
{
    /// <summary>
    /// Reserves the next number for the ticket type. When
    /// <paramref name="numeratorOverride"/> is supplied it wins over the type's
    /// own numerator (an active numeration rule resolved it for this operation).
    /// </summary>
    Task<AllocatedTicketNumber> NextAsync(
        Guid ticketTypeId, Guid? numeratorOverride, CancellationToken ct);

    /// <summary>
    /// Re-allocates after a collision, skipping past the stale value.
    /// <paramref name="previous"/> supplies the numerator so overridden fields
    /// retry within their OWN series rather than falling back to the type default.
    /// </summary>
    Task<AllocatedTicketNumber> RetryAsync(AllocatedTicketNumber previous, CancellationToken ct);

    /// <summary>
    /// Whether a save failure is one this allocator distinguishes as a TICKET
    /// NUMBERING collision: the (numerator, number) key, or the table-open
    /// printed-slot key.
    /// </summary>
    bool IsNumberingCollision(DbUpdateException exception);

    /// <summary>
    /// <see cref="IsNumberingCollision(DbUpdateException)"/> for ANY exception.
    /// A non-<see cref="DbUpdateException"/> is wrapped as the inner exception of one
    /// before it is checked.
    /// </summary>
    bool IsNumberingCollisionAnywhere(Exception exception)
        => IsNumberingCollision(exception as DbUpdateException
            ?? new DbUpdateException(string.Empty, exception));
}
