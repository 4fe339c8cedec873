/*
 * Counts requests per user in fixed windows held in one concurrent dictionary, keyed by kind and
 * user id so event and feedback limits stay separate. Each acquire opens a new window or
 * increments the current one, retrying a compare-and-swap until its update wins.
 */
using System;
using System.Collections.Concurrent;

namespace Alnerio.Application.Telemetry;

/// <summary>Per-user fixed-window limits for telemetry event requests and feedback
/// submissions.</summary>
public sealed class TelemetrySubmitThrottle
{
    public const int EventRequestsPerMinute = 30;
    public const int FeedbackPerHour = 5;

    private readonly TimeProvider _clock;
    private readonly ConcurrentDictionary<string, Window> _windows = new(StringComparer.Ordinal);

    public TelemetrySubmitThrottle(TimeProvider clock) => _clock = clock;

    public bool TryAcquireEvents(Guid userId) =>
        TryAcquire($"events:{userId}", EventRequestsPerMinute, TimeSpan.FromMinutes(1));

    public bool TryAcquireFeedback(Guid userId) =>
        TryAcquire($"feedback:{userId}", FeedbackPerHour, TimeSpan.FromHours(1));

    private bool TryAcquire(string key, int limit, TimeSpan length)
    {
        var now = _clock.GetUtcNow();
        while (true)
        {
            var current = _windows.GetOrAdd(key, new Window(now, 0));
            // Once the window's length has passed since its start, the call opens a new window
            // counting itself: at 30 per minute, a 31st call at 0:40 is refused, one at 1:00
            // starts fresh.
            var next = now - current.Start >= length ? new Window(now, 1) : current with { Count = current.Count + 1 };
            // A refused call stores nothing, so rejections neither count nor extend the window.
            if (next.Count > limit)
                return false;
            if (_windows.TryUpdate(key, next, current))
                return true;
        }
    }

    private sealed record Window(DateTimeOffset Start, int Count);
}
