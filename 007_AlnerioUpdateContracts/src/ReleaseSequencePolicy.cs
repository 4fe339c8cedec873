using System.Globalization;
using System.Reflection;

namespace Alnerio.Update.Contracts;

/// <summary>
/// Research.md D8 — the single rule that closes BOTH "never go backwards" holes
/// (transport fail-closed + no-op for low sequences at the agents), authored here
/// once as a pure decision seam reused verbatim by the upstream history adapter
/// (FR-048) and the offline verifier (NFR-007) — never re-derived per call site
/// (FR-052). <i>Current</i> is the higher of the highest <b>actually applied</b>
/// sequence and the per-build <see cref="BuildBaseline"/>: a manifest at or below
/// <i>current</i> is a rollback, a replay, or a rejected forward jump (<b>N-rb</b>);
/// the highest applied sequence (authenticated current release) bounds the client
/// by the known rolling line in every install/update state — fresh O (nothing
/// applied) and re-install included (<b>N-fwd</b>), which is also why there is no
/// signed first-contact bootstrap.
///
/// <para>The <see cref="BuildBaseline"/> closes the ONE remaining tamper vector —
/// wiping host-owned update state so the measured truth reads zero:
/// it is read from MSBuild-authored
/// assembly metadata (<c>src/Directory.Build.props</c>), so deleting the
/// updater's state cannot lower it; an empty baseline (manual/partial builds)
/// degrades to the prior behavior. It is a <b>floor</b> on the un-forged-
/// transport paths only: the damage bound never drops below
/// <c>baseline + MaxForwardJump</c>, and the signed-history reconciliation
/// (<see cref="ReleaseHistory"/>) is the mechanism that walks a server's
/// legitimately recorded (genuinely signed) history above the baseline. It is
/// NEVER a third chain link — a baseline-only claim can only replay below
/// baseline + jump, which the existing rule already permits.</para>
/// </summary>
public static class ReleaseSequencePolicy
{
    /// <summary>N-fwd — the bound on how far above the authenticated current release
    /// a candidate may claim before it is rejected fail-closed, which also caps how
    /// far a rolling build advances before each client adopts it one bounded step at
    /// a time. 1000 — fully derived, not a comfort guess: a healthy update is
    /// current→current+1 (or, for a client that missed a publish, current+K), so the
    /// cap only has to clear one pipeline cycle's at-most-one bump plus a modest
    /// backlog. Together with the install-on-first-(re)install behavior it means
    /// sequences roll freely and the floor only ratchets forward — no manual seeding,
    /// no signed first-contact bootstrap (removed: a partially learned bootstrap could
    /// strand an install on a version-identical sequence jump; the applied-sequence
    /// rule alone is safe per install/per version pair). After an irrecoverably bad
    /// release, republish one above the bad sequence, or recover fresh.</summary>
    public const long MaxForwardJump = 1000L;

    /// <summary>Assembly-metadata key the whole tree reads (wired in
    /// src/Directory.Build.props) — the producer pipeline stamps the
    /// one-greater-than-origin/main sequence here per verify run.</summary>
    private const string BaselineMetadataKey = "AlnerioReleaseSequenceBaseline";

    /// <summary>The build's sequence baseline — loaded before any measured state
    /// exists, independent of updater-owned state (see type remarks). Zero when the
    /// assembly carries no authored baseline (manual/partial builds), which
    /// degrades to the applied-sequence-only behavior.</summary>
    public static long BuildBaseline { get; } = ReadBuildBaseline();

    /// <summary>
    /// A missing key, a non-numeric value or a parse failure all fall back to the zero baseline
    /// rather than failing type initialization.
    /// </summary>
    private static long ReadBuildBaseline()
    {
        // Runs once, from the static property initializer, so the baseline stays fixed for the
        // process lifetime.
        foreach (var metadata in typeof(ReleaseSequencePolicy).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (!string.Equals(metadata.Key, BaselineMetadataKey, StringComparison.Ordinal))
            {
                continue;
            }

            // NumberStyles.None admits plain digits only, with no sign, so the value is never
            // negative; whitespace is trimmed beforehand because None also refuses it.
            if (long.TryParse(
                    metadata.Value?.Trim(),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var value))
            {
                // The first parseable entry with the key wins; later duplicates are never read.
                return value;
            }
        }

        return 0;
    }

    /// <summary>
    /// True when <paramref name="candidate"/> is within the forward-jump cap above
    /// <c>max(highestApplied, BuildBaseline)</c> — i.e. at or below the higher of the
    /// authenticated current release (DPAPI-bound <c>highestSequence</c> for the
    /// Windows client: the host <c>ledger.json</c> for a server; a file-followed
    /// feed's durable <c>feed-ledger.json</c> for an all-in-one embedder) and the
    /// build baseline — or at most <see cref="MaxForwardJump"/> above it. Above the
    /// cap is the no-signed-bootstrap nuance: never-updated clients reject the jump
    /// (a repo needing more than <see cref="MaxForwardJump"/> catch-up republishes
    /// one above its previous max instead — contract, not patched here). Applied
    /// unconditionally for Windows (a seeded host must cross it fail-closed as
    /// forward, never drift as "initial install").
    /// </summary>
    public static bool IsWithinForwardJump(
        long candidate,
        long highestApplied,
        long? baseline = null)
    {
        // The outer clamp to zero stops a negative applied sequence from lowering the measuring
        // point. Example: applied 5, baseline 40 gives current 40, so candidates up to 1040 pass.
        var current = Math.Max(Math.Max(highestApplied, baseline ?? BuildBaseline), 0L);

        // Subtracting here cannot overflow because current is at least zero and candidate is above
        // it; an at-or-below candidate passes this check and is left to the floor check.
        return candidate <= current || candidate - current <= MaxForwardJump;
    }

    /// <summary>
    /// Research.md D8 — the single rollback floor: the highest sequence this
    /// client has <b>actually applied</b> (all-versions; a candidate at or below
    /// it is a rollback, a replay, or a rejected forward jump under N-rb),
    /// never below the per-build <see cref="BuildBaseline"/>. The applied value
    /// is the host-owned DPAPI-bound <c>highestSequence</c> for the Windows
    /// client; a signature-pending candidate never reaches it, so an unsigned
    /// transport response cannot move it.
    /// </summary>
    public static long RollbackFloor(long highestApplied, long? baseline = null)
    {
        // Same max as IsWithinForwardJump, so the floor and the jump cap are always measured from
        // one point. Example: applied 120, baseline 100 gives floor 120.
        return Math.Max(Math.Max(highestApplied, baseline ?? BuildBaseline), 0L);
    }

    /// <summary>True when <paramref name="candidate"/> is at or below the D8
    /// rollback floor — a rollback, a replay, or a rejected forward jump.</summary>
    public static bool IsAtOrBelowFloor(long candidate, long highestApplied, long? baseline = null)
    {
        // Equality counts as at or below, so resending the already applied sequence is treated as
        // a replay.
        return candidate <= RollbackFloor(highestApplied, baseline);
    }

    /// <summary>
    /// The highest candidate sequence this client may ever admit by transport:
    /// the forward-jump cap measured from the uplifted rollback floor. The
    /// client's damage bound — never below <c>BuildBaseline + MaxForwardJump</c>
    /// (the jump never compounds per step; the floor only moves by signed
    /// history), unbounded only in the overflow corner.
    /// </summary>
    public static long MaxAcceptable(long highestApplied, long? baseline = null)
    {
        // The same clamped current value used by the other checks, so the damage bound agrees with
        // IsWithinForwardJump.
        var current = Math.Max(Math.Max(highestApplied, baseline ?? BuildBaseline), 0L);

        // Saturates instead of wrapping: once current is within 1000 of long.MaxValue, the result
        // is long.MaxValue. Otherwise, for example, current 40 gives 1040.
        return current > long.MaxValue - MaxForwardJump ? long.MaxValue : current + MaxForwardJump;
    }
}
