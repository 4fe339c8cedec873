/*
 * Turns a ticket's state and money figures into a display chip, and decides when a ticket owes
 * nothing, both treating a balance within one cent as settled.
 */
namespace Alnerio.Application.Automation.StatusGroups;

public static class TicketMoneyChip
{
    public const string Unpaid = "Unpaid";
    public const string PartlyPaid = "PartlyPaid";
    public const string NothingDue = "NothingDue";
    public const string Paid = "Paid";
    public const string Closed = "Closed";
    public const string Voided = "Voided";

    public static TicketMoneyChipDto From(string state, decimal totalPaid, decimal remainingBalance, int runningTimerCount)
    {
        // New and Locked both render as Open.
        var normalized = state is "New" or "Locked" ? "Open" : state;
        // A balance of 0.005 counts as settled.
        var onTheBooks = remainingBalance > TicketMoneyGate.Tolerance;

        // Closed, Voided and Paid states take priority over the figures; otherwise a balance of 5
        // with 2 paid gives PartlyPaid, and nothing owed or paid gives NothingDue.
        string money = normalized switch
        {
            Closed => Closed, Voided => Voided, Paid => Paid,
            _ when onTheBooks && totalPaid > 0 => PartlyPaid,
            _ => onTheBooks ? Unpaid : totalPaid > 0 ? Paid : NothingDue
        };

        return new TicketMoneyChipDto(normalized, money, remainingBalance, runningTimerCount > 0);
    }
}

public static class TicketMoneyGate
{
    public const decimal Tolerance = 0.01m;

    /// <summary>
    /// Any running timer blocks this, even with no balance left.
    /// </summary>
    public static bool OwesNothing(decimal remainingBalance, int runningTimerCount)
        => remainingBalance <= Tolerance && runningTimerCount == 0;
}
