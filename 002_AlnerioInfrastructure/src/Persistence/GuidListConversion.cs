using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Storage shape and change tracking for id lists: one comma-separated text column. The
/// converter, its reverse, and the comparer are one responsibility, so one file.
///
/// Ordering is significant, hence <see cref="Comparer"/> is order-sensitive: reversing the
/// order of a list is a real edit.
/// </summary>
public static class GuidListConversion
{
    /// <summary>
    /// EF's value converter: the ids joined into text, and the text split back into ids.
    /// </summary>
    public static readonly ValueConverter<IReadOnlyList<Guid>, string> Converter = new(ids => Join(ids), text => Split(text));

    /// <summary>
    /// Change tracking that compares by order and content, and snapshots a copy of the list.
    /// </summary>
    public static readonly ValueComparer<IReadOnlyList<Guid>> Comparer = new(
        (a, b) => (a ?? Array.Empty<Guid>()).SequenceEqual(b ?? Array.Empty<Guid>()),
        ids => Hash(ids),
        ids => (ids ?? Array.Empty<Guid>()).ToArray());

    /// <summary>
    /// An empty or null list stores as the empty string, which Split reads back as an empty list,
    /// so null and empty round-trip to the same value. The "D" format with invariant culture gives
    /// the hyphenated 36-character form, e.g. two ids become 73 characters with the comma.
    /// </summary>
    public static string Join(IReadOnlyList<Guid> ids)
        => ids is { Count: > 0 } ? string.Join(",", ids.Select(id => id.ToString("D", CultureInfo.InvariantCulture))) : string.Empty;

    public static IReadOnlyList<Guid> Split(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<Guid>();
        }

        var result = new List<Guid>();
        // Empty segments and surrounding spaces are skipped, so "a,,b" or "a, b" yield two ids.
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A segment that is not a Guid is dropped silently rather than failing the read; such
            // a list saves back without it.
            if (Guid.TryParse(part, out var id))
            {
                result.Add(id);
            }
        }

        return result;
    }

    private static int Hash(IReadOnlyList<Guid> ids)
    {
        var hash = new HashCode();
        // Null hashes like an empty list, matching the comparer's treatment of null as empty.
        // HashCode.Add is order-sensitive, consistent with SequenceEqual.
        foreach (var id in ids ?? Array.Empty<Guid>())
        {
            hash.Add(id);
        }

        return hash.ToHashCode();
    }
}
