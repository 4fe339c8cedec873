using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Automation.Entities;

/// <summary>
/// One row per status a ticket has held, per group. Never edited.
/// </summary>
public class TicketStatusHistory : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }

    public Guid TicketId { get; private set; }

    /// <summary>Which group, so one ticket's distinct statuses per group
    /// can be read back out.</summary>
    public Guid GroupId { get; private set; }

    /// <summary>
    /// Holds state ids rather than codes.
    /// </summary>
    public Guid? FromStateId { get; private set; }
    public Guid ToStateId { get; private set; }
    public DateTime At { get; private set; }
    public Guid? UserId { get; private set; }
    public TicketStatusSource Source { get; private set; }

    private TicketStatusHistory() { }

    /// <summary>
    /// FromStateId is null for the first status a ticket holds in a group. The caller supplies At,
    /// so the history uses the same instant as the matching value row.
    /// </summary>
    public static TicketStatusHistory Create(
        Guid tenantId,
        Guid ticketId,
        Guid groupId,
        Guid? fromStateId,
        Guid toStateId,
        TicketStatusSource source,
        Guid? userId,
        DateTime at)
        => new()
        {
            TenantId = tenantId,
            TicketId = ticketId,
            GroupId = groupId,
            FromStateId = fromStateId,
            ToStateId = toStateId,
            Source = source,
            UserId = userId,
            At = at,
        };
}
