/*
 * Models a permitted move between two status codes, optionally gated by a permission name. Create
 * sets only the endpoints and permission, without checks, and leaves GroupKey as Guid.Empty.
 * CreateCustom rejects the empty group, validates both codes, then builds through Create and
 * assigns the group.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Automation.Entities;

/// <summary>
/// A permitted move between two statuses of one group.
/// </summary>
public class TicketStateTransition : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    /// <summary>
    /// Holds a status code, the same form a custom status stores as its Name.
    /// </summary>
    public string FromState { get; private set; } = string.Empty;
    public string ToState { get; private set; } = string.Empty;
    public string? RequiredPermission { get; private set; }

    /// <summary>The group whose statuses these codes name.</summary>
    public Guid GroupKey { get; private set; } = Guid.Empty;

    private TicketStateTransition() { }
    private TicketStateTransition(Guid id) : base(id) { }

    public static TicketStateTransition Create(
        Guid tenantId, string fromState, string toState,
        string? requiredPermission = null, Guid? id = default)
    {
        var t = id.HasValue ? new TicketStateTransition(id.Value) : new TicketStateTransition();
        t.TenantId = tenantId;
        t.FromState = fromState;
        t.ToState = toState;
        t.RequiredPermission = requiredPermission;
        return t;
    }

    /// <summary>Creates a transition inside a group.</summary>
    public static TicketStateTransition CreateCustom(
        Guid tenantId, Guid groupId, string fromCode,
        string toCode, string requiredPermission,
        Guid? id = default)
    {
        // Guid.Empty is the seeded group, whose transitions are not created here.
        if (groupId == Guid.Empty)
            throw new Common.DomainException(
                "TICKET_STATUS_SYSTEM_GROUP",
                "The money transitions cannot be edited.");

        TicketStatusCodes.EnsureValid(fromCode);
        TicketStatusCodes.EnsureValid(toCode);

        // Create runs first and GroupKey is set afterwards, since Create leaves it empty.
        var t = Create(tenantId, fromCode, toCode, requiredPermission, id);
        t.GroupKey = groupId;
        return t;
    }
}
