using Alnerio.Domain.Automation.Enums;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Context for changing a ticket's status.
/// </summary>
/// <param name="TicketId">The ticket being changed.</param>
/// <param name="GroupId">The status group being changed.</param>
/// <param name="StateId">The new status state.</param>
/// <param name="ExpectedStateId">The expected current state (optimistic concurrency).</param>
/// <param name="Source">What triggered this change.</param>
/// <param name="UserId">The user making the change.</param>
/// <param name="HasPermission">Delegate to check permissions; null (a rule) skips the checks.</param>
/// <param name="Reason">Optional reason for the change.</param>
public record TicketStatusChange(
    Guid TicketId,
    Guid GroupId,
    Guid StateId,
    Guid? ExpectedStateId,
    TicketStatusSource Source,
    Guid? UserId,
    Func<string, bool>? HasPermission = null,
    string? Reason = null,
    Guid? DrawerTerminalId = null
);
