namespace Alnerio.Domain.Import;

/// <summary>
/// Lifecycle of one ImportDraft. String constants rather than an enum because the
/// column is mapped to text.
/// </summary>
public static class ImportDraftStatus
{
    /// <summary>Parsed and being reviewed; may be re-mapped until it commits.</summary>
    public const string Draft = "Draft";

    /// <summary>The commit has claimed the draft; a concurrent caller must not.</summary>
    public const string Committing = "Committing";

    /// <summary>
    /// Final state; a committed draft is not committed again.
    /// </summary>
    public const string Committed = "Committed";

    /// <summary>
    /// Final state; the draft is left behind without being written.
    /// </summary>
    public const string Abandoned = "Abandoned";
}
