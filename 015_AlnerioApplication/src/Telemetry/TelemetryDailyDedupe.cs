using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Alnerio.Application.Telemetry;

/// <summary>Collapses the record-once-per-day producers (app_started, daily_active) on a
/// device. A claim is only "seen" after the recorder confirms it; one that was not recorded —
/// the device is opted out — is re-checked on a cooldown so an opt-in later in the day still
/// records once instead of waiting for the following morning.</summary>
public sealed class TelemetryDailyDedupe
{
    /// <summary>How long a "not opted in" verdict is trusted before asking again.</summary>
    public static readonly TimeSpan OptOutRecheck = TimeSpan.FromMinutes(1);

    private readonly TimeProvider _clock;
    /// <summary>
    /// The last UTC day on which each key was recorded. Entries are never removed, so there is one
    /// per distinct event and prop set seen.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateOnly> _lastDay = new(StringComparer.Ordinal);

    private readonly ConcurrentDictionary<string, DateTimeOffset> _optedOutUntil = new(StringComparer.Ordinal);

    public TelemetryDailyDedupe(TimeProvider clock) => _clock = clock;

    /// <summary>
    /// A day from the clock rolling back still counts as seen, because the check is "&gt;=" rather
    /// than "==".
    /// </summary>
    public bool SeenToday(string key) =>
        _lastDay.TryGetValue(key, out var day) && day >= DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);

    public void Remember(string key) =>
        _lastDay[key] = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);

    /// <summary>Claims today's slot for this event and property-set unless already claimed. A
    /// verdict refused by the recorder is trusted for <see cref="OptOutRecheck"/> and not
    /// re-asked in the meantime.</summary>
    public async Task RecordOncePerDayAsync(
        ITelemetryRecorder recorder, string eventName, IReadOnlyDictionary<string, string> props)
    {
        var key = Key(eventName, props);
        if (SeenToday(key))
            return;

        var now = _clock.GetUtcNow();
        // A refusal is trusted until retryAt, so a burst of calls on an opted-out device asks the
        // recorder at most once a minute per key.
        if (_optedOutUntil.TryGetValue(key, out var retryAt) && retryAt > now)
            return;

        // The recorder's true also covers an unknown event and a claim already in the database.
        // Each of these is remembered locally so the recorder is not asked again today.
        if (await recorder.RecordOncePerDayAsync(eventName, props, key))
        {
            Remember(key);
            // Drops the cooldown so a later opt-out verdict starts fresh rather than inheriting an
            // old retry time.
            _optedOutUntil.TryRemove(key, out _);
        }
        else
            _optedOutUntil[key] = now + OptOutRecheck;
    }

    /// <summary>Name plus props, order-independent.</summary>
    public static string Key(string eventName, IReadOnlyDictionary<string, string> props) =>
        eventName + "|" + string.Join("|",
            props.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key}={kv.Value}"));
}
