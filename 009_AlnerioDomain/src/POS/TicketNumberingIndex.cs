/*
 * Holds the ticket numbering unique index's name as one shared constant.
 */
namespace Alnerio.Domain.POS;

public static class TicketNumberingIndex
{
    public const string Name = "ix_tickets_numbering_unique";
}
