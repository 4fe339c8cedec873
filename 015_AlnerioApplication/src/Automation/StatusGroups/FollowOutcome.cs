namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>A destination chosen by a follow-policy directive, as a group and a state.</summary>
public sealed record FollowMove(Guid GroupId, Guid StateId);

/// <summary>
/// Result of a follow-policy invocation for one ticket: the status changes that landed in <see cref="Moved"/>,
/// the destinations that did not in <see cref="Failed"/>.
/// </summary>
public sealed class FollowOutcome
{
    /// <summary>
    /// An empty operation is the default; None passes a null user and no operation.
    /// </summary>
    public FollowOutcome(Guid ticketId, Guid? userId, string operation = "")
    {
        TicketId = ticketId;
        UserId = userId;
        Operation = operation;
        // Both lists start empty so callers can add entries without null checks.
        Moved = new List<TicketStatusChangeResult>();
        Failed = new List<FollowMove>();
    }

    public Guid TicketId { get; }
    public Guid? UserId { get; }
    public string Operation { get; }

    /// <summary>One entry per destination that actually landed.</summary>
    public List<TicketStatusChangeResult> Moved { get; }
    /// <summary>
    /// Destinations attempted but not landed; a move appears in either Moved or Failed per attempt.
    /// </summary>
    public List<FollowMove> Failed { get; }

    /// <summary>
    /// True only when nothing was attempted, as for an outcome built by None.
    /// </summary>
    public bool IsEmpty => Moved.Count == 0 && Failed.Count == 0;

    public static FollowOutcome None(Guid ticketId) => new(ticketId, null);
}
