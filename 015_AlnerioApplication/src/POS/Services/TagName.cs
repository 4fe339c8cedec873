using System.Text.RegularExpressions;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Normalization for a product tag's free-text name.
/// </summary>
public static partial class TagName
{
    /// <summary>
    /// Trims the name and folds interior whitespace runs to a single space — no case change, no
    /// character filtering: a tag reads exactly as its creator typed it.
    /// </summary>
    public static string Normalize(string name) => WhitespaceRuns().Replace((name ?? string.Empty).Trim(), " ");

    /// <summary>
    /// \s also matches tabs and newlines, so pasted multi-line text collapses onto one line. A null
    /// name becomes an empty string.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRuns();
}
