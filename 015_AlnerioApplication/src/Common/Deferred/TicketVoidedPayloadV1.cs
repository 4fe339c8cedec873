/*
 * Keeps the facts of a ticket void until a later flush, when ToEvent builds the rule event from
 * them. These facts are the state the ticket left, the total it had before the void, the reason
 * and the currency. Scope provides the tenant, branch and user.
 */
using Alnerio.Application.Automation.Events;
using Alnerio.Domain.Automation.Attributes;
using Alnerio.Domain.Common;
using Alnerio.Domain.Terminal;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// The captured state of a ticket void — the <c>ToEvent()</c> materialisation produces the domain
/// <see cref="IRuleEvent"/> for the void. Carries no <c>UpdatedAt</c>.
/// </summary>
[Event(
    "TicketVoided",
    description: "Fires when a ticket is administratively voided — cleared from the day in error, the grand total zeroed and the ticket moved to the VOIDED terminal state, with both the void reason and the pre-void total recorded. The void reason is carried into a IsVoided=true TicketClosedEvent so a rule reads one fact for both outcomes; IsCancelled distinguishes it from a genuine cancellation."
)]
[DeferredEventPayload(
    eventCode: "TicketVoided",
    eventKind: DeferredEventKind.Event,
    summary: "Ticket voided. Identity-stable fact carried to the next flush.")]
public sealed record TicketVoidedPayloadV1(
    DeferredScope Scope,
    Guid          TicketGuid,
    string        PreviousState,
    decimal       GrandTotalBeforeVoid,
    string        VoidReason,
    string        Currency,
    Guid?         DepartmentId,
    Guid          TicketTypeId)
    : IDeferredEventPayload
{
    /// <summary>
    /// Same widening as the other payloads: TicketGuid is a non-nullable Guid, so this never
    /// returns null.
    /// </summary>
    public Guid? TicketId => TicketGuid;

    /// <summary>
    /// Maps fields by name into a new event on each call. Unlike the state and status payloads, no
    /// terminal id is passed, because Scope.TerminalId is not read here.
    /// </summary>
    public IRuleEvent ToEvent() => new TicketVoidedEvent(
        ticketId:          TicketGuid,
        tenantId:            Scope.TenantId,
        branchId:            Scope.BranchId,
        userId:              Scope.UserId,
        previousState:       PreviousState,
        grandTotalBeforeVoid: GrandTotalBeforeVoid,
        voidReason:          VoidReason,
        currency:            Currency,
        departmentId:        DepartmentId,
        ticketTypeId:        TicketTypeId);
}
