namespace Alnerio.Domain.POS.Entities;

// The states a ticket timer session can be in.
public static class TicketTimerStates
{
    public const string Running = "Running";
    public const string Stopped = "Stopped";
    public const string Cancelled = "Cancelled";
    /// <summary>
    /// Lists every valid state, for checking stored strings against.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Running, Stopped, Cancelled];
}
