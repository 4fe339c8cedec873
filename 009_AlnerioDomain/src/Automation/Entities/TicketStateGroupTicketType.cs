using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Automation.Entities;

/// <summary>
/// A group's membership of a ticket type, carrying what the pairing
/// itself holds rather than what either side holds alone.
/// </summary>
public class TicketStateGroupTicketType : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }

    public Guid GroupId { get; private set; }

    public Guid TicketTypeId { get; private set; }

    /// <summary>Whether this is the main membership.</summary>
    public bool IsMain { get; private set; }

    private TicketStateGroupTicketType() { }

    /// <summary>
    /// Nothing here stops two memberships of one ticket type from both being main; that has to be
    /// enforced by the caller.
    /// </summary>
    public static TicketStateGroupTicketType Create(
        Guid tenantId,
        Guid groupId,
        Guid ticketTypeId,
        bool isMain = false)
        => new()
        {
            TenantId = tenantId,
            GroupId = groupId,
            TicketTypeId = ticketTypeId,
            IsMain = isMain,
        };

    public void SetMain(bool isMain) { IsMain = isMain; }
}
