/*
 * String names for the two cash movement kinds: cash in and cash out.
 */
namespace Alnerio.Domain.Shifts;

public static class WellKnownCashMovementTypes
{
    public const string CashIn = "CashIn";
    public const string CashOut = "CashOut";
}
