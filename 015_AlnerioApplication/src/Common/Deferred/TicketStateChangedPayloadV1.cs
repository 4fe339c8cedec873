/*
 * Holds the data captured when a ticket moves from one workflow state to another, so it can be
 * kept until a later flush and then turned into a rule event. The positional record fixes every
 * field when it is constructed. ToEvent reads those fields back and fills in the tenant, branch,
 * user and terminal from the shared Scope. Both attributes register the same code string,
 * TicketStateChanged: one for the event catalogue and one for the deferred payload.
 */
using Alnerio.Application.Automation.Events;
using Alnerio.Domain.Automation.Attributes;
using Alnerio.Domain.Common;
using Alnerio.Domain.Terminal;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// The captured state of a ticket state transition — the <c>ToEvent()</c> materialisation produces the
/// equivalent domain <see cref="IRuleEvent"/>, carrying both the prior and the new state.
/// </summary>
[Event(
    "TicketStateChanged",
    description: "Fires when a ticket's workflow state genuinely transitions from a known state to a different known state (a real transition, not a touch). One record carrying both the prior and the new state covers every close/reopen workflow — Sales, Appointments, Memberships — uniformly, replacing the six per-direction events that existing rules matched by observable end state rather than transition identity, and dropping the work order workflow (which never emitted such an event). A close round-trip that does not complete — a held close, which a block rule holds until a supervisor's dual-control approval — fires no state event, the genuine transition then completing at the deferred close. No scheduler-driven (setting-eligible) sibling ships today."
)]
[DeferredEventPayload(
    eventCode: "TicketStateChanged",
    eventKind: DeferredEventKind.Event,
    summary: "A ticket's workflow state changed. Replaces the six per-direction TicketClosed/TicketReopened facts with one record carrying prior and new state.")]
public sealed record TicketStateChangedPayloadV1(
    DeferredScope Scope,
    Guid          TicketGuid,
    string        PreviousState,
    string        NewState,
    decimal       GrandTotal,
    decimal       TotalPaid,
    string        Currency,
    bool          HasEntityLinks,
    Guid?         DepartmentId,
    Guid          TicketTypeId,
    bool          CloseWasHeld)
    : IDeferredEventPayload
{
    /// <summary>
    /// Lifts the non-nullable TicketGuid into the nullable type the interface declares, so for this
    /// payload it always has a value.
    /// </summary>
    public Guid? TicketId => TicketGuid;

    /// <summary>
    /// Builds a new event on every call by mapping fields to named arguments. Every payload field
    /// reaches the event, and the four Scope values are spread into their own tenant, branch, user
    /// and terminal arguments.
    /// </summary>
    public IRuleEvent ToEvent() => new TicketStateChangedEvent(
        ticketId:     TicketGuid,
        tenantId:       Scope.TenantId,
        branchId:       Scope.BranchId,
        userId:         Scope.UserId,
        previousState:  PreviousState,
        newState:       NewState,
        grandTotal:     GrandTotal,
        totalPaid:      TotalPaid,
        currency:       Currency,
        hasEntityLinks: HasEntityLinks,
        terminalId:     Scope.TerminalId,
        departmentId:   DepartmentId,
        ticketTypeId:   TicketTypeId,
        closeWasHeld:   CloseWasHeld);
}
