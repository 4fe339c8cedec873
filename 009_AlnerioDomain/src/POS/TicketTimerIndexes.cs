namespace Alnerio.Domain.POS;

/// <summary>The unique indexes concurrency rests on, named once for the migrations and the repository.</summary>
public static class TicketTimerIndexes
{
    /// <summary>A station runs at most one timer at a time.</summary>
    public const string OneRunningPerStation = "ux_ticket_timers_running_station";

    /// <summary>The same start, retried, returns the timer the retry is about rather than a second one.</summary>
    public const string IdempotencyKey = "ux_ticket_timers_idempotency_key";
}
