namespace Alnerio.Application.Identity.Trial;

/// <summary>
/// The second trial anchor: the UTC day the first trial claim was made, stored outside the
/// database so that deleting the database cannot delete it. May live in the same directory as
/// the licence file but is never signed and is distinguished from it by name. Reads and writes
/// the same directory the licence reads from, which is deliberately not the configurable
/// licence path.
/// </summary>
public interface ITrialAnchorFile
{
    /// <summary>The anchored first-claim day in UTC, or <c>null</c> if the file is absent or unreadable.</summary>
    DateTime? Read();

    /// <summary>Writes the day atomically (write-then-rename), overwriting any existing value.</summary>
    void Write(DateTime startUtc);
}
