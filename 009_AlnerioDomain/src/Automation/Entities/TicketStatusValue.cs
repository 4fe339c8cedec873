/*
 * Holds the status a ticket currently has in one group, with who set it, when, and by what source.
 * Create records the first state; MoveTo replaces the state and its audit fields together.
 */
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Automation.Entities;

/// <summary>
/// A ticket's current status in one group: the mutable row the list
/// reads, home to the concurrency version.
/// </summary>
public class TicketStatusValue : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }

    public Guid TicketId { get; private set; }

    public Guid GroupId { get; private set; }

    public Guid StateId { get; private set; }

    public DateTime ChangedAt { get; private set; }

    public Guid? ChangedByUserId { get; private set; }

    public TicketStatusSource Source { get; private set; }

    public uint RowVersion { get; private set; }

    private TicketStatusValue() { }

    public static TicketStatusValue Create(
        Guid tenantId,
        Guid ticketId,
        Guid groupId,
        Guid stateId,
        TicketStatusSource source,
        Guid? userId,
        DateTime at)
        => new()
        {
            TenantId = tenantId,
            TicketId = ticketId,
            GroupId = groupId,
            StateId = stateId,
            Source = source,
            ChangedByUserId = userId,
            ChangedAt = at,
        };

    /// <summary>Moves to a different state. Returns whether anything changed.</summary>
    public bool MoveTo(Guid stateId, TicketStatusSource source, Guid? userId, DateTime at)
    {
        // Moving to the current state is a no-op that returns false: source, user and time stay as
        // they were, so a repeat move by a rule leaves the earlier user's change recorded.
        if (StateId == stateId) return false;

        // All four fields change together, so source, user and time describe the latest actual
        // state change.
        StateId = stateId;
        Source = source;
        ChangedByUserId = userId;
        ChangedAt = at;

        return true;
    }
}
