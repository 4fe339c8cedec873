/*
 * Carries a ticket's fine-grained status change from the moment it is captured to a later flush,
 * where ToEvent turns it into the rule event. Scope supplies the tenant, branch, user and
 * terminal. The record itself holds the ticket's type, department, status group and codes, the
 * previous code, whether the new status is terminal, and the Source value saying where the change
 * came from. Both attributes share the code TicketStatusChanged.
 */
using Alnerio.Application.Automation.Events;
using Alnerio.Domain.Automation.Attributes;
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Terminal;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// The captured state of a ticket status transition — the <c>ToEvent()</c> materialisation produces the
/// domain <see cref="IRuleEvent"/> for the status change.
/// </summary>
[Event(
    "TicketStatusChanged",
    description: "Fires when a ticket's fine-grained status (drawn from the admin-defined CompanyTicketStatus workflow vocabulary — Reservation.Confirmed, Appointment.NoShow, ...) changes — on the deferred ticket-status flush. Carries the full status dimension tuple (TicketTypeId, DepartmentId, GroupCode, Status, PreviousStatus, IsTerminal, Source) so rules can trigger on a high-intent status change. The workflow path (status change reaching this event) is currently secondary to the close/cancel workflow paths — the lifecycle orchestrators advance the ticket's favourite status through their shared status taxonomy, but the primary transitions materialise as close/cancel workflows today. The SetTicketStatus action is a fully-operational third materialisation path users can wire to fire the event directly. Source distinguishes the origin (Workflow for orchestrator-driven, Manual for user/action-driven, DataSeeding for seed, Import for bulk-load) so rules can filter to user-driven changes only when desired."
)]
[DeferredEventPayload(
    eventCode: "TicketStatusChanged",
    eventKind: DeferredEventKind.Event,
    summary: "Ticket status changed. Enriched ticket state carried to the next flush.")]
public sealed record TicketStatusChangedPayloadV1(
    DeferredScope    Scope,
    Guid             TicketGuid,
    string           TicketState,
    Guid             TicketTypeId,
    Guid?            DepartmentId,
    Guid             GroupId,
    Guid             StateId,
    string           GroupCode,
    string           Code,
    string           PreviousCode,
    bool             IsTerminal,
    TicketStatusSource Source,
    DateTime         ChangedAt)
    : IDeferredEventPayload
{
    // Always non-null here, because the Guid field is widened to Guid? to match the type the
    // interface declares.
    public Guid? TicketId => TicketGuid;

    // Creates a fresh event on each call by mapping fields by name. GroupId, StateId and ChangedAt
    // stay on the payload and are not passed to the event. A rule therefore sees the group only
    // through GroupCode and the status only through Code and PreviousCode, alongside IsTerminal
    // and Source.
    public IRuleEvent ToEvent() => new TicketStatusChangedEvent(
        ticketId:   TicketGuid,
        tenantId:     Scope.TenantId,
        branchId:     Scope.BranchId,
        userId:       Scope.UserId,
        ticketState:  TicketState,
        ticketTypeId: TicketTypeId,
        departmentId: DepartmentId,
        terminalId:   Scope.TerminalId,
        groupCode:    GroupCode,
        code:         Code,
        previousCode: PreviousCode,
        isTerminal:   IsTerminal,
        source:       Source);
}
