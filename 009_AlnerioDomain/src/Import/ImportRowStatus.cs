namespace Alnerio.Domain.Import;

/// <summary>
/// Declared once here so the server's counts, the client's per-row rendering and
/// the badge colours all compare against the same strings.
/// </summary>
public static class ImportRowStatus
{
    /// <summary>Imports as-is.</summary>
    public const string Ready = "ready";

    /// <summary>Needs the operator to skip it.</summary>
    public const string Problem = "problem";

    /// <summary>Excluded from the commit.</summary>
    public const string Skipped = "skipped";

    /// <summary>Written.</summary>
    public const string Committed = "committed";
}
