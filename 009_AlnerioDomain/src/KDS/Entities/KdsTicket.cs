/*
 * Tracks one kitchen ticket for a station, with its order lines, through the states New,
 * Preparing, Ready and Served; Voided can be reached from any other state. Advance moves one step
 * forward and stamps the matching time, and Recall moves one step back. SetRush raises priority
 * until the ticket is served or voided. For splits, SplitOff creates an empty ticket that copies
 * the source's kitchen state, and lines are moved onto it separately through
 * KdsOrderLine.MoveToCard.
 */
namespace Alnerio.Domain.KDS.Entities;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.KDS.Enums;

public class KdsTicket : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; private set; }
    public Guid StationId { get; private set; }
    public Guid TicketId { get; private set; }
    public int TicketNumber { get; private set; }
    // Sequence-specific branch-canonical display number. Pure manifestation of
    // Ticket.DisplayNumber; maintained at split/move via MoveToTicket.
    public string DisplayNumber { get; private set; } = string.Empty;
    public KdsTicketState State { get; private set; }
    public KdsPriority Priority { get; private set; }
    public string CreatedByUserName { get; private set; } = string.Empty;
    public Guid? BumpedByUserId { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? StartedAt { get; private set; }
    public DateTime? ReadyAt { get; private set; }
    public DateTime? ServedAt { get; private set; }
    public DateTime? VoidedAt { get; private set; }
    public Guid? EntityId { get; private set; }
    public string? EntityTypeName { get; private set; }
    public string? EntityName { get; private set; }
    public DateTime? ModifiedAt { get; private set; }
    /// <summary>
    /// Nothing in this class assigns RowVersion, and SplitOff does not copy it.
    /// </summary>
    public uint RowVersion { get; private set; }

    /// <summary>
    /// Lines are held privately and exposed read-only, so within this class only Create adds them.
    /// Create copies the given list's items, so later changes to the caller's list do not reach the
    /// ticket.
    /// </summary>
    private readonly List<KdsOrderLine> _orderLines = new();
    public IReadOnlyList<KdsOrderLine> OrderLines => _orderLines.AsReadOnly();

    private KdsTicket() { }
    private KdsTicket(Guid id) : base(id) { }

    public static KdsTicket Create(
        Guid tenantId,
        Guid branchId,
        Guid stationId,
        Guid ticketId,
        int ticketNumber,
        string createdByUserName,
        List<KdsOrderLine> orderLines,
        Guid? entityId = null,
        string? entityTypeName = null,
        string? entityName = null,
        Guid? id = null,
        // Branch-canonical display number from the owning OrderTicket.
        // Optional so the v4 singleton path can pass none → DisplayNumber stays empty.
        string? displayNumber = null)
    {
        var ticket = id.HasValue ? new KdsTicket(id.Value) : new KdsTicket();
        ticket.TenantId = tenantId;
        ticket.BranchId = branchId;
        ticket.StationId = stationId;
        ticket.TicketId = ticketId;
        ticket.TicketNumber = ticketNumber;
        ticket.DisplayNumber = displayNumber ?? string.Empty;
        ticket.State = KdsTicketState.New;
        ticket.Priority = KdsPriority.Normal;
        ticket.CreatedByUserName = createdByUserName;
        ticket.CreatedAt = DateTime.UtcNow;
        ticket.EntityId = entityId;
        ticket.EntityTypeName = entityTypeName;
        ticket.EntityName = entityName;
        ticket._orderLines.AddRange(orderLines);
        return ticket;
    }

    // Re-points a ticket at its owning OrderTicket.
    public void MoveToTicket(Guid ticketId, int ticketNumber, string? displayNumber)
    {
        // Only the owning OrderTicket identity changes here; StationId, state and lines stay as
        // they are. A null display number is stored as an empty string, as in Create.
        TicketId = ticketId;
        TicketNumber = ticketNumber;
        DisplayNumber = displayNumber ?? string.Empty;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Creates a new ticket that is the overflow portion of a split: inherits the source
    /// ticket's station, state, priority, timing and acting cook, but belongs to its own
    /// OrderTicket (<paramref name="ticketId"/>/<paramref name="ticketNumber"/>/
    /// <paramref name="displayNumber"/>) and has no order-lines yet. The handler then moves
    /// the chosen order-lines onto it via <see cref="KdsOrderLine.MoveToCard"/>.
    /// </summary>
    public static KdsTicket SplitOff(
        KdsTicket source,
        Guid ticketId,
        int ticketNumber,
        string? displayNumber)
    {
        // Create resets State to New, Priority to Normal and CreatedAt to now. The assignments
        // below must come after it so that the source's values replace those.
        var next = Create(
            source.TenantId,
            source.BranchId,
            source.StationId,
            ticketId,
            ticketNumber,
            source.CreatedByUserName,
            orderLines: new List<KdsOrderLine>(),
            entityId: source.EntityId,
            entityTypeName: source.EntityTypeName,
            entityName: source.EntityName,
            displayNumber: displayNumber);

        // Preserve the parent's kitchen state across the split: a ticket that was split
        // while in progress continues from that lifecycle position.
        next.State = source.State;
        next.Priority = source.Priority;
        next.BumpedByUserId = source.BumpedByUserId;
        // Copying CreatedAt keeps the split-off ticket's age equal to the source's instead of
        // restarting it at the split.
        next.CreatedAt = source.CreatedAt;
        next.StartedAt = source.StartedAt;
        next.ReadyAt = source.ReadyAt;
        next.ServedAt = source.ServedAt;
        next.ModifiedAt = DateTime.UtcNow;
        return next;
    }

    public void Advance(Guid? bumpedByUserId)
    {
        // The new state is picked from the current one before anything is written. From Served or
        // Voided the switch throws and the ticket stays unchanged.
        State = State switch
        {
            KdsTicketState.New      => KdsTicketState.Preparing,
            KdsTicketState.Preparing => KdsTicketState.Ready,
            KdsTicketState.Ready    => KdsTicketState.Served,
            _ => throw new DomainException(
                    "INVALID_KDS_TRANSITION",
                    $"Cannot advance from state '{State}'."),
        };
        BumpedByUserId = bumpedByUserId;
        ModifiedAt = DateTime.UtcNow;

        // This switch reads the state just set, so each timestamp records entry into that state.
        // For example, a Ready ticket recalled to Preparing and advanced again gets a new ReadyAt
        // but keeps its first StartedAt.
        switch (State)
        {
            case KdsTicketState.Preparing: StartedAt = DateTime.UtcNow; break;
            case KdsTicketState.Ready:     ReadyAt   = DateTime.UtcNow; break;
            case KdsTicketState.Served:    ServedAt  = DateTime.UtcNow; break;
        }
    }

    public void Recall(Guid? bumpedByUserId)
    {
        // Recall changes only State and the acting user and keeps all timestamps, so a ticket
        // recalled from Served to Ready still has ServedAt set.
        State = State switch
        {
            KdsTicketState.Ready  => KdsTicketState.Preparing,
            KdsTicketState.Served => KdsTicketState.Ready,
            _ => throw new DomainException(
                    "INVALID_KDS_RECALL",
                    $"Cannot recall from state '{State}'."),
        };
        BumpedByUserId = bumpedByUserId;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Voiding is allowed from any state but Voided, including Served. It does not touch the order
    /// lines, which have their own MarkVoided.
    /// </summary>
    public void MarkVoided()
    {
        if (State == KdsTicketState.Voided)
            throw new DomainException("ALREADY_VOIDED", "KDS ticket is already voided.");

        State = KdsTicketState.Voided;
        VoidedAt = DateTime.UtcNow;
        ModifiedAt = DateTime.UtcNow;
    }

    public void SetRush()
    {
        // Rush can be set from New, Preparing or Ready. Setting it again only restamps ModifiedAt,
        // and nothing here lowers priority back to Normal.
        if (State is KdsTicketState.Served or KdsTicketState.Voided)
            throw new DomainException(
                "INVALID_KDS_RUSH",
                $"Cannot set rush on ticket in state '{State}'.");

        Priority = KdsPriority.Rush;
        ModifiedAt = DateTime.UtcNow;
    }
}
