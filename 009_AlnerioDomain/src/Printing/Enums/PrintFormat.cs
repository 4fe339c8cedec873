/*
 * The two print layouts: customer receipt and kitchen ticket.
 */
namespace Alnerio.Domain.Printing.Enums;

public enum PrintFormat
{
    Receipt = 0,
    KitchenTicket = 1,
}
