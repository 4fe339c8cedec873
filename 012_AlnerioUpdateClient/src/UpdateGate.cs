namespace Alnerio.Update.Client;

/// <summary>
/// ADR-053 — the idempotency/retry gate between download and trigger, as a pure function
/// over the persisted markers and probes. No I/O, no clock: the caller supplies the facts
/// (from <c>update-committed.txt</c>, <c>update-triggered.txt</c>, and the signed manifest) and
/// the gate says what the host should do.
/// </summary>
/// <remarks>
/// <para>Sequence ordering: <c>manifestSequence &lt;= committedSequence</c> ⇒ skip. Anything
/// greater holds a newer version — applying it naturally supersedes the committed one.</para>
/// <para>The retry budget caps re-triggering of the <i>same</i> sequence: after
/// <paramref name="maxAttempts"/> triggers still without a commit, <see cref="UpdateGateStatus.RetryBudgetExhausted"/>
/// stops the marathon. The budget resets whenever a genuinely newer release arrives
/// (<paramref name="manifestSequence"/> <c>&gt;</c> <paramref name="triggeredSequence"/>).</para>
/// </remarks>
public static class UpdateGate
{
    /// <summary>The 3-attempts budget.</summary>
    public const int DefaultMaxAttempts = 3;

    public static UpdateGateStatus Evaluate(
        long manifestSequence,
        long committedSequence,
        long triggeredSequence,
        int triggeredAttempts,
        int maxAttempts = DefaultMaxAttempts)
    {
        // Checked first, so a committed sequence wins even while its attempt count is at the
        // limit.
        if (manifestSequence <= committedSequence)
        {
            return UpdateGateStatus.SkipCommitted;
        }

        // The budget applies only to the sequence last triggered; a newer manifest never equals it
        // and so is Eligible with its count starting over. Example: triggered 12 three times,
        // manifest 12 is exhausted, manifest 13 is eligible.
        if (manifestSequence == triggeredSequence && triggeredAttempts >= maxAttempts)
        {
            return UpdateGateStatus.RetryBudgetExhausted;
        }

        // A maxAttempts of zero or less makes the triggered sequence exhausted at once.
        return UpdateGateStatus.Eligible;
    }
}
