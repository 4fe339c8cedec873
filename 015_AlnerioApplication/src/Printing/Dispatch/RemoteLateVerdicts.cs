namespace Alnerio.Application.Printing.Dispatch;

/// <summary>
/// The final verdicts a remote service host sent too late to be handed to its
/// own worker. They are held in memory, keyed by job and attempt token, until
/// someone who expected them claims them or they grow older than <see cref="Keep"/>.
///
/// A RECOVERY, not a datum. It is never persisted.
/// </summary>
public sealed class RemoteLateVerdicts
{
    /// <summary>
    /// How long a verdict, or an expectation of one, is held before it is pruned.
    /// </summary>
    public static readonly TimeSpan Keep = TimeSpan.FromHours(1);

    private readonly TimeProvider _clock;

    // keyed by the attempt's token as well as the job's id, so a verdict that
    // arrives late for one attempt cannot overwrite the verdict of another.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(Guid Job, Guid Token), (bool Printed, string? Error, DateTimeOffset At)>
        _verdicts = new();

    // Obligations, held separately from verdicts: Expect records that an
    // attempt's verdict is awaited, and ReadyJobIds reports which of them has one.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(Guid Job, Guid Token), DateTimeOffset>
        _expected = new();

    public RemoteLateVerdicts(TimeProvider? clock = null)
    {
        // Without a clock the system one is used, so Keep measures wall time; a supplied provider
        // lets a caller move time forward and watch pruning happen.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// A second verdict for the same job and token replaces the first and restarts its age, so only
    /// the latest verdict per attempt is kept.
    /// </summary>
    public void Record(Guid jobId, Guid token, bool printed, string? error)
        => _verdicts[(jobId, token)] = (printed, error, _clock.GetUtcNow());

    /// <summary>
    /// Records that a verdict for this job's attempt is expected, so that once it
    /// is recorded it can be claimed.
    /// </summary>
    public void Expect(Guid jobId, Guid token)
        => _expected[(jobId, token)] = _clock.GetUtcNow();

    /// <summary>
    /// The distinct jobs for which an expected verdict has since been recorded.
    /// Non-blocking — the caller polls, it does not wait.
    /// </summary>
    public IReadOnlyCollection<Guid> ReadyJobIds()
    {
        Prune();
        // A verdict counts only if its exact job and token pair is expected, so a job with two
        // attempts is listed once however many of them are ready.
        return _verdicts.Keys.Where(_expected.ContainsKey).Select(k => k.Job).Distinct().ToList();
    }

    /// <summary>
    /// Hands over — and forgets — the recorded verdicts whose attempt was expected,
    /// optionally only those of the given jobs. Verdicts without an expectation are
    /// left in place until they are claimed later or pruned.
    /// </summary>
    public IReadOnlyList<Ready> TakeReady(IReadOnlySet<Guid>? jobsHere = null)
    {
        Prune();
        var ready = new List<Ready>();
        // Removal by TryRemove means two concurrent callers cannot both hand over one verdict;
        // whoever removes it first gets it.
        foreach (var key in _verdicts.Keys)
        {
            if (jobsHere is not null && !jobsHere.Contains(key.Job))
                continue;                         // a busy worker's verdict — leave it
            if (!_expected.ContainsKey(key))
                continue;                         // no obligation: another attempt's verdict
            if (_verdicts.TryRemove(key, out var v))
            {
                // The obligation is dropped only once its verdict has been taken, so an
                // expectation stays alive while the verdict is still missing.
                _expected.TryRemove(key, out _);
                ready.Add(new Ready(key.Job, key.Token, v.Printed, v.Error));
            }
        }
        return ready;
    }

    /// <summary>
    /// One verdict this host received late.
    /// </summary>
    public sealed record Ready(Guid JobId, Guid Token, bool Printed, string? Error);

    private void Prune()
    {
        // A stale verdict describes a job nobody is deciding any more, and a
        // stale obligation one whose answer never came.
        var cutoff = _clock.GetUtcNow() - Keep;
        // Verdicts and obligations age separately: each is pruned one hour after its own
        // timestamp, whether or not its partner still exists.
        foreach (var (key, v) in _verdicts)
            if (v.At < cutoff)
                _verdicts.TryRemove(key, out _);
        foreach (var (key, at) in _expected)
            if (at < cutoff)
                _expected.TryRemove(key, out _);
    }
}
