namespace Alnerio.Application.Printing.Services;

/// <summary>Deterministic printer choice among recipient candidates.</summary>
public static class PrinterRoutingChoice
{
    /// <summary>
    /// The candidate to route to: the lowest under <see cref="Compare"/>, or
    /// <c>null</c> when the set is empty (a recipient with no printers).
    /// </summary>
    public static Candidate? Pick(IEnumerable<Candidate> candidates)
    {
        Candidate? best = null;
        foreach (var candidate in candidates)
        {
            // Strict less-than keeps the earlier candidate on a full tie, though distinct ids
            // never tie.
            if (best is null || Compare(candidate, best.Value) < 0) best = candidate;
        }
        // An empty input leaves best null.
        return best;
    }

    /// <summary>
    /// Active before inactive, usable before unusable, then name ascending
    /// (binary, culture-stable), then id ascending. Unusable sorts last rather
    /// than disappearing, so an all-broken set still yields a candidate.
    /// </summary>
    public static int Compare(Candidate a, Candidate b)
    {
        // A negative result puts a first, so an active a precedes an inactive b.
        if (a.IsActive != b.IsActive) return b.IsActive ? 1 : -1;
        if (a.IsUsable != b.IsUsable) return b.IsUsable ? 1 : -1;
        // Ordinal comparison gives the same order under every culture, keeping the pick
        // deterministic.
        var byName = string.CompareOrdinal(a.Name, b.Name);
        if (byName != 0) return byName;
        // Ordinal order of the canonical text form of the id, not Guid.CompareTo.
        return string.CompareOrdinal(a.PrinterId.ToString("D"), b.PrinterId.ToString("D"));
    }

    public readonly record struct Candidate(Guid PrinterId, string Name, bool IsActive, bool IsUsable = true);
}
