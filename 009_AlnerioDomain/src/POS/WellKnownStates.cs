namespace Alnerio.Domain.POS;

/// <summary>
/// Well-known state names that persist as <c>CurrentState</c> / <c>State</c>
/// strings on TICKETS and ORDER_LINES rows.
/// </summary>
/// <remarks>
/// The Ticket / OrderLine aggregates also carry parallel
/// <c>TicketState</c> / <c>OrderLineState</c> C# enums for in-domain
/// type safety.
/// </remarks>
public static class WellKnownStates
{
    /// <summary>Ticket lifecycle states (<c>TICKETS.CurrentState</c>).</summary>
    public static class Ticket
    {
        /// <summary>
        /// nameof keeps these strings identical to the TicketState enum names, so the two stay in
        /// step when a name changes in both.
        /// </summary>
        public const string New = nameof(New);
        public const string Open = nameof(Open);
        public const string Locked = nameof(Locked);
        public const string Paid = nameof(Paid);
        public const string Closed = nameof(Closed);
        public const string Voided = nameof(Voided);
    }

    /// <summary>Order-line lifecycle states (<c>ORDER_LINES.State</c>).</summary>
    public static class OrderLine
    {
        /// <summary>
        /// These mirror OrderLineState; the enum and this list must change together, since the
        /// stored text is the name.
        /// </summary>
        public const string New = nameof(New);
        public const string Submitted = nameof(Submitted);
        public const string Ready = nameof(Ready);
        public const string Served = nameof(Served);
        public const string Cancelled = nameof(Cancelled);
        public const string Gifted = nameof(Gifted);
        public const string Voided = nameof(Voided);
    }
}
