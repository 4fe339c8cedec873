using System.Collections.Concurrent;

namespace Alnerio.Application.Printing.Dispatch;

/// <summary>
/// The per-printer "do not send the next job" window — two separate things a waiting
/// job needs to know about:
///   - a FAILED printer goes through <see cref="Hold"/>: it bounds how long the
///     dispatcher keeps that printer's busy answer, so a job that never worked cannot
///     be claimed and re-errored every second.
///   - a BUSY printer goes through the episode clock
///     (<see cref="ShouldAlert"/>/<see cref="EpisodeLength"/>): one job occupies it for
///     as long as it takes, and the staff alert is about how long it stays busy across
///     <i>every</i> answer, not about what it says.
/// </summary>
/// <remarks>
/// In-memory only — a process restart simply lets the printer be offered again, which is
/// what a restart should do. It is keyed by printer and checked when a job is claimed.
///
/// Clock readings are <see cref="TimeProvider.GetTimestamp"/> /
/// <see cref="TimeProvider.GetElapsedTime(long, long)"/> — monotonic ticks, never
/// <see cref="DateTime.UtcNow"/>: a hold measured across a wall-clock step (an NTP
/// correction, a DST change) would either re-time a 10-second window into ten minutes or
/// return a whole busy printer to circulation. The clock is injected (default
/// <see cref="TimeProvider.System"/>) so tests advance it rather than sleep.
/// </remarks>
public sealed class PrintDispatchBackoff
{
    /// <summary>
    /// How long a held printer is withheld from a polling terminal. Longer than any
    /// sensible poll interval, which is what bounds the retry: a failed printer is at
    /// most polled, claimed, errored and held again once per this window, instead of
    /// twice a second. Bounded, so when the fault clears the next answer delivers.
    /// </summary>
    public static readonly TimeSpan HoldFor = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The gap that starts a NEW busy episode. An episode is "this printer has been
    /// refusing and its job has been waiting" — one unbroken run of busy answers. When the
    /// last busy answer is older than this, the bench has clearly gone quiet (the job
    /// printed, failed, or was never re-offered) and the next busy answer opens a fresh
    /// episode with a fresh alert allowance.
    /// </summary>
    public static readonly TimeSpan EpisodeGap = TimeSpan.FromMinutes(1);

    private readonly TimeProvider _clock;
    private readonly Dictionary<Guid, State> _printers;
    /// <summary>
    /// One lock guards the dictionary and every State inside it, because State fields are read and
    /// written together and never outside the lock.
    /// </summary>
    private readonly object _lock;

    public PrintDispatchBackoff(TimeProvider? clock = null, PrintDispatchOptions? options = null)
    {
        // A null clock falls back to the system clock and null options to the defaults, so the
        // parameterless constructor works in production.
        _clock = clock ?? TimeProvider.System;
        Options = options ?? new PrintDispatchOptions();
        _printers = new Dictionary<Guid, State>();
        _lock = new object();
    }

    public PrintDispatchOptions Options { get; }

    /// <summary>
    /// The window's current time, for callers that stamp intervals or log in UTC.
    /// Measurement goes through <see cref="Clock"/>.
    /// </summary>
    public DateTime UtcNow => _clock.GetUtcNow().UtcDateTime;

    /// <summary>The clock in use, for callers that measure against the same timeline.</summary>
    public TimeProvider Clock => _clock;

    /// <summary>
    /// Marks the printer busy — its job hit out-of-paper, a pending transfer or a pending
    /// offline prompt — so the waiting job is left on it until the window lapses.
    /// </summary>
    /// <remarks>
    /// A fresh hold that EXTENDS a running episode, or OPENS one. The episode keeps the
    /// timestamp of its first answer and records the last — its start and its end — so its
    /// length on the health screen is one subtraction, and a wedge is measurable for as long
    /// as it lasts rather than for ten seconds. A hold that lands after an episode has gone
    /// quiet past <see cref="EpisodeGap"/> begins a new one, because that is a new episode.
    /// </remarks>
    public void Hold(Guid printerId)
    {
        var now = _clock.GetTimestamp();
        lock (_lock)
        {
            // A missing entry, or one whose last busy answer is more than EpisodeGap old, gets a
            // fresh State, which also resets Alerted, so each new episode has its own single alert
            // allowance.
            if (!_printers.TryGetValue(printerId, out var state) || _clock.GetElapsedTime(state.LastBusy, now) > EpisodeGap)
            {
                state = new State { EpisodeStart = now };
                _printers[printerId] = state;
            }

            // Both stamps move on every hold: HeldAt restarts the HoldFor window, while LastBusy
            // extends the episode and keeps it from being trimmed.
            state.HeldAt = now;
            state.LastBusy = now;
        }
    }

    /// <summary>
    /// Whether a busy episode has gone on long enough that the staff should hear about it —
    /// true AT MOST ONCE per episode, so the alert stream can sit on a dashboard and a
    /// label roll that is genuinely out does not become dozens of separate alerts.
    /// </summary>
    public bool ShouldAlert(Guid printerId)
    {
        lock (_lock)
        {
            if (!_printers.TryGetValue(printerId, out var state) || state.Alerted)
            {
                return false;
            }

            // The episode's length is measured from its first to its last busy answer, not to now,
            // so a printer that stops answering never crosses the threshold later; once it does,
            // Alerted stays set until Release or a new episode replaces the state.
            if (_clock.GetElapsedTime(state.EpisodeStart, state.LastBusy) < Options.StuckAlertAfter)
            {
                return false;
            }

            state.Alerted = true;
            return true;
        }
    }

    /// <summary>
    /// How long the printer has been busy in its current episode. Zero when it is not.
    /// </summary>
    public TimeSpan EpisodeLength(Guid printerId)
    {
        lock (_lock)
        {
            // Zero both for a printer never held and for one already released or trimmed; a
            // printer on its first busy answer also reads zero, because its start and last answer
            // are the same tick.
            return _printers.TryGetValue(printerId, out var state)
                ? _clock.GetElapsedTime(state.EpisodeStart, state.LastBusy)
                : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Releases the printer — it printed. The episode ends here, so the next busy answer
    /// that arrives (a job that never printed) starts from zero rather than being an hour
    /// in.
    /// </summary>
    public void Release(Guid printerId)
    {
        lock (_lock)
        {
            // Removing the entry clears the episode, the hold and the alert flag together, so a
            // later busy answer starts a new episode and may alert again.
            _printers.Remove(printerId);
        }
    }

    /// <summary>
    /// The printers currently inside their window. This is what the dispatcher counts as
    /// <see cref="DispatchSummary.Waiting"/>, so a printer held moments ago still reads as
    /// "waiting" rather than idle — the log line then does not lie.
    /// Also trims printers that have not been busy for longer than <see cref="EpisodeGap"/>.
    /// </summary>
    public IReadOnlyCollection<Guid> HeldPrinters()
    {
        // The timestamp is read before taking the lock, so a pass that waits on the lock judges
        // ages slightly short rather than long.
        var now = _clock.GetTimestamp();
        lock (_lock)
        {
            // A printer that has not been busy for a whole episode-gap is forgotten; one
            // that is still being held is withheld only for HoldFor after its last hold,
            // so its job is retried once per window rather than every poll.
            var released = _printers
                .Where(kv => _clock.GetElapsedTime(kv.Value.LastBusy, now) > EpisodeGap)
                .Select(kv => kv.Key)
                .ToList();
            foreach (var printerId in released)
            {
                _printers.Remove(printerId);
            }

            // Only printers held within the last HoldFor count as waiting; a printer whose hold
            // lapsed stays in the map, keeping its episode and alert state, until EpisodeGap
            // passes without a busy answer. For example, with a hold at 0s, it is listed up to
            // 10s, unlisted from 10s, and forgotten after 60s.
            return _printers
                .Where(kv => _clock.GetElapsedTime(kv.Value.HeldAt, now) < HoldFor)
                .Select(kv => kv.Key)
                .ToArray();
        }
    }

    private sealed class State
    {
        // All three are TimeProvider timestamps (ticks). They are only ever
        // differenced, which the clock handles across a DST step.
        public long HeldAt;
        public long EpisodeStart;
        public long LastBusy;
        public bool Alerted;
    }
}
