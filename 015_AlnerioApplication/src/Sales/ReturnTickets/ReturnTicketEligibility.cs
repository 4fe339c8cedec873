using Alnerio.Domain.Common;

namespace Alnerio.Application.Sales.ReturnTickets;

/// <summary>
/// Whether a ticket can take a return, by the state the ticket is in.
/// Only a closed ticket can. A voided ticket cannot, and a ticket that is
/// not closed yet is corrected on the ticket itself.
/// </summary>
public static class ReturnTicketEligibility
{
    public static readonly string[] States = ["Closed"];

    /// <summary>
    /// Returns only for "Closed". Any other state throws, including null or a state with different
    /// casing.
    /// </summary>
    public static void EnsureReturnable(string state)
    {
        if (state == "Closed")
        {
            return;
        }

        // "Voided" gets its own code. Every other state is reported as not closed yet.
        throw new DomainException(
            state == "Voided" ? "RETURN_TICKET_VOIDED" : "RETURN_TICKET_NOT_CLOSED",
            state == "Voided"
                ? "This ticket was voided, so nothing on it can be returned."
                : "This order has not been closed yet. Correct the line on the ticket and refund the difference.");
    }
}
