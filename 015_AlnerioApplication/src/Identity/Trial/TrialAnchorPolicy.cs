namespace Alnerio.Application.Identity.Trial;

/// <summary>
/// What to write back after comparing the copies of the trial anchor.
/// Each flag is independent, so only the copy that differs from the chosen
/// anchor is rewritten.
/// </summary>
public sealed record TrialAnchorDecision(
    DateTime AnchorUtc,
    bool WriteFile,
    bool WriteDatabase,
    string? TamperReason)
{
    /// <summary>
    /// Derived from the two write flags and never stored, so it cannot disagree with them.
    /// </summary>
    public bool Changed => WriteFile || WriteDatabase;
}

/// <summary>
/// The policy that keeps the trial anchor from walking forwards with a stale or edited copy.
/// </summary>
/// <remarks>
/// <para>
/// The anchor is written twice - once in the encrypted database and once in a
/// plain file next to it - precisely because either copy alone is erasable.
/// </para>
/// <para>
/// When the two copies disagree the older one wins and the other is rewritten,
/// so restoring or editing one copy cannot restart the trial. Missing copies
/// are reseeded and reported with a tamper reason.
/// </para>
/// </remarks>
public static class TrialAnchorPolicy
{
    /// <summary>
    /// How long after the earliest install evidence a run without any anchor
    /// still reads as an ordinary first run rather than deleted anchors.
    /// </summary>
    public static readonly TimeSpan FirstAnchorWindow = TimeSpan.FromHours(1);

    /// <summary>
    /// Decides what to write back when the two copies have been read.
    /// Returns <c>null</c> when both copies agree and nothing has to change.
    /// </summary>
    /// <param name="firstSaleUtc">
    /// Best known time of a recorded card sale, or <c>null</c> when none is
    /// available. A sale older than the database copy, with the file copy
    /// missing, means the anchor was moved; the trial is then anchored at the
    /// sale.
    /// </param>
    public static TrialAnchorDecision? Decide(
        DateTime? fileStartUtc,
        DateTime? databaseStartUtc,
        bool databaseCopyPresentButInvalid,
        DateTime? earliestEvidenceUtc,
        DateTime nowUtc,
        DateTime? firstSaleUtc = null)
    {
        if (fileStartUtc is { } file && databaseStartUtc is { } database)
        {
            // Agreement is the normal case, and there is nothing to report.
            if (file == database) return null;

            // The two copies disagree: a restore or a hand edit moved one of
            // them. Keep the older start so neither can hand the trial back,
            // rewrite the other copy and report the disagreement.
            var anchor = file < database ? file : database;
            // Example: file 1 Mar and database 5 Mar give an anchor of 1 Mar, with WriteFile false
            // and WriteDatabase true. Only the later copy is rewritten.
            return new(anchor, file != anchor, database != anchor, "TrialAnchorsDisagree");
        }

        // The database copy is rewritten from the file copy. A reason is reported only when that
        // copy existed but was unreadable. A database copy that is simply absent goes unreported.
        if (fileStartUtc is { } fileOnly)
            return new(fileOnly, false, true, databaseCopyPresentButInvalid ? "TrialDatabaseCopyInvalid" : null);

        // The database copy exists but the file copy is missing, so the file is rewritten from the
        // database copy.
        if (databaseStartUtc is { } useOnly)
        {
            // A recorded sale older than the database copy outranks it: the
            // trial cannot have started after its first sale.
            if (firstSaleUtc is { } proof && proof < useOnly)
                return new(proof, true, true, "TrialAnchorAfterFirstSale");

            // This path is always reported, because a database copy without a file copy means the
            // file was removed.
            return new(useOnly, true, false, "TrialFileMissing");
        }

        // First use: both copies are written from the same instant. Evidence
        // of an older install anchors the trial there instead; evidence older
        // than FirstAnchorWindow, or an unreadable database copy, means the
        // anchors were removed rather than never written.
        var nowAnchor = earliestEvidenceUtc is { } e && e < nowUtc ? e : nowUtc;
        // Evidence dated after now is ignored above. Example: evidence 30 minutes old counts as a
        // first run with no reason, while evidence 2 hours old reports TrialAnchorsMissing.
        var unobservedFirstRun = nowUtc - nowAnchor < FirstAnchorWindow
                              && !databaseCopyPresentButInvalid;

        // Both copies are seeded from the same instant, so the next run finds them equal and
        // returns null.
        return new(
            nowAnchor,
            WriteFile: true,
            WriteDatabase: true,
            TamperReason: unobservedFirstRun ? null : "TrialAnchorsMissing");
    }
}
