using Alnerio.Application.Automation.Events;
using Alnerio.Domain.Common;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// Deferred payload that turns back into a <see cref="TicketCreatedEvent"/> when dispatched.
/// </summary>
public sealed record TicketCreatedPayloadV1(
    DeferredScope Scope,
    Guid TicketGuid,
    string State,
    string Currency,
    Guid? DepartmentId,
    Guid? TicketTypeId,
    bool IsSplit) : IDeferredEventPayload
{
    /// <summary>
    /// Although typed as nullable, this always returns the required TicketGuid, so a ticket-created
    /// payload always carries a ticket id.
    /// </summary>
    public Guid? TicketId => TicketGuid;

    /// <summary>
    /// Each call builds a new event from the stored fields, taking tenant, branch and user from
    /// Scope. The argument order must follow the TicketCreatedEvent constructor, because several
    /// adjacent parameters share a type and a swap would still compile.
    /// </summary>
    public IRuleEvent ToEvent()
        => new TicketCreatedEvent(TicketGuid, Scope.TenantId, Scope.BranchId, Scope.UserId, State, Currency, DepartmentId, TicketTypeId, IsSplit);
}

/// <summary>
/// Receipt issuance trigger.
/// Implements <see cref="IDeferredPayload"/> directly (not <see cref="IDeferredEventPayload"/>) because the intent
/// is to drive the receipt engine, not to publish an <see cref="IRuleEvent"/> downstream.
/// </summary>
public sealed record ReceiptIssuancePayloadV1(
    DeferredScope Scope,
    Guid TicketGuid,
    Guid? DocumentId,
    string BootstrapKey,
    string Origin,
    string EventType,
    Guid? RuleId,
    string? TriggerState,
    string? TriggerGroupCode,
    string? TriggerStatusCode,
    string? TriggerStatusSource,
    Guid? ReturnId,
    Guid? PaymentId) : IDeferredPayload
{
    /// <summary>
    /// Always non-null here because it comes from the required TicketGuid.
    /// </summary>
    public Guid? TicketId => TicketGuid;
}

/// <summary>
/// Follow re-sync retry intent.
/// Carries the groups and follow user so the dispatcher can retry without reloading the ticket.
/// </summary>
public sealed record FollowRetryPayloadV1(
    DeferredScope Scope,
    Guid TicketGuid,
    string Operation,
    IReadOnlyList<Guid> GroupIds,
    Guid? FollowUserId) : IDeferredPayload
{
    /// <summary>
    /// Always non-null here because it comes from the required TicketGuid.
    /// </summary>
    public Guid? TicketId => TicketGuid;
}

/// <summary>
/// One print-side problem captured before the print router is invoked.
/// </summary>
public sealed record DeferredPrintProblem(
    string Kind,
    Guid? TargetId,
    Guid? PrinterId,
    string Detail);
