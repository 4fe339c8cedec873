using Alnerio.Domain.POS.Aggregates;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Immutable outcome of <c>TicketVoidGuards.Validate</c>.
/// Carries everything <c>VoidTicketHandler</c>'s assembly needs
/// without re-loading. <c>TotalPaid</c> is the §0-04 denominator: the sum of
/// non-voided payments at the instant of the call.
/// </summary>
public sealed record VoidValidation(
    Ticket Snapshot,
    string PreviousState,
    decimal TotalPaid,
    decimal VoidedTotal,
    string Reason);
