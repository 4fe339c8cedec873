using Alnerio.Domain.POS.Aggregates;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// The result of checking whether a ticket can be closed: its snapshot, state, payment total,
/// grand total, and whether it was already closed.
/// </summary>
public sealed record CloseValidation(Ticket? Snapshot, string? State, decimal TotalPaid, decimal GrandTotal, bool AlreadyClosed);

/// <summary>
/// The result of claiming a ticket's close, and whether the close was held.
/// </summary>
public sealed record CloseClaimOutcome(CloseClaim Result, bool CloseWasHeld);
