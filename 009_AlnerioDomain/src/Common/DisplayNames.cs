using System.Text.RegularExpressions;

namespace Alnerio.Domain.Common;

public static partial class DisplayNames
{
    /// <summary>
    /// \s+ also matches tabs, newlines and Unicode whitespace, all collapsed to a single space.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>
    /// Canonical write-boundary cleanup for persisted display names: internal
    /// whitespace runs collapse to one space and the result is trimmed. A
    /// name that collapses to nothing is returned as EMPTY, so presence
    /// validation downstream still fails — never a silent default. Null is
    /// preserved (optional-name values).
    /// </summary>
    public static string? Clean(string? name) =>
        name is null ? null : Whitespace().Replace(name, " ").Trim();

    /// <summary>
    /// <see cref="Clean"/> for the required-name paths: a null input becomes
    /// <see cref="string.Empty"/> so the caller's empty-check rejects it.
    /// </summary>
    public static string CleanOrEmpty(string? name) => Clean(name) ?? string.Empty;
}
