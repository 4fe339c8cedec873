using System;
using System.Text.RegularExpressions;

namespace Alnerio.Application.Telemetry;

/// <summary>The one shape a screen name is allowed to leave its producer in: a route, with
/// every path segment that looks like an identifier cut down to <c>:id</c>
/// (<c>/sales/3f2504e0-4f89-11d3-9a0c-0800200c9a66</c> → <c>/sales/:id</c>).</summary>
public static partial class TelemetryScreen
{
    public const int MaxLength = 100;

    /// <summary>The bounded form of <paramref name="screen"/>, or <c>null</c> when there is
    /// nothing usable in it. Query and fragment are dropped: they carry the argument values.</summary>
    public static string? Normalize(string? screen)
    {
        if (string.IsNullOrWhiteSpace(screen))
            return null;

        // For example, "/sales/42?tab=2" becomes "/sales/:id".
        var path = screen.Trim();
        var cut = path.IndexOfAny(['?', '#']);
        if (cut >= 0)
            path = path[..cut];

        var segments = path.Split('/');
        for (var i = 0; i < segments.Length; i++)
            if (IsIdentifier(segments[i]))
                segments[i] = ":id";

        var result = string.Join('/', segments);
        // Truncation happens after the :id replacement, so a long id cannot push the route past
        // the limit uncut.
        return result.Length <= MaxLength ? result : result[..MaxLength];
    }

    /// <summary>A guid, or an opaque key with no word shape — digits only, or hex that long
    /// (hex alone would swallow words such as a page called <c>decade</c>). An ordinary
    /// segment is a word, an iteration (<c>phase-3</c>) or a slug with a hyphen, and stays.</summary>
    private static bool IsIdentifier(string segment) =>
        segment.Length > 0 && (Guid.TryParse(segment, out _)
                               || DigitsOnly().IsMatch(segment)
                               || LongHex().IsMatch(segment));

    /// <summary>
    /// The empty segments from a leading "/" or "//" are excluded by the length check in
    /// IsIdentifier.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+$")]
    private static partial Regex DigitsOnly();

    /// <summary>
    /// Sixteen or more hex characters are needed; "decade" at 6 characters stays as a word.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-fA-F]{16,}$")]
    private static partial Regex LongHex();
}
