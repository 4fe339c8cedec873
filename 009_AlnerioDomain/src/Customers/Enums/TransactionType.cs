/*
 * Kinds of customer transaction: charge, payment, adjustment, refund, with fixed numbers.
 */
namespace Alnerio.Domain.Customers.Enums;

public enum TransactionType
{
    Charge = 0,
    Payment = 1,
    Adjustment = 2,
    Refund = 3,
}
