namespace Alnerio.Application.Import;

/// <summary>Which half of a ready draft's rows a commit is to write.</summary>
public static class ImportCommitModes
{
    /// <summary>Every row the draft classed ready.</summary>
    public const string All = "all";

    /// <summary>
    /// Only the rows that can create something new; a row that would update an existing image
    /// is left for a later, deliberate pass.
    /// </summary>
    public const string ReadyOnly = "ready";
}
