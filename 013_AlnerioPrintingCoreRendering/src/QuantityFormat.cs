using System.Globalization;

namespace Alnerio.Printing.Core.Rendering;

/// <summary>How a line's quantity and its note line print.</summary>
public static class QuantityFormat
{
    /// <summary>The printed symbol of each measured sale unit (UN/ECE Rec 20 code); counted units have none.</summary>
    public static readonly IReadOnlyDictionary<string, string> Symbols = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["KGM"] = "كجم",
        ["MTR"] = "م",
    };

    /// <summary>The quantity without trailing zeros: 1, 0.25, 1.5.</summary>
    public static string Number(decimal quantity) => quantity.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>The quantity with its unit symbol when the unit has one.</summary>
    public static string Format(decimal quantity, string? unitCode)
        => unitCode is not null && Symbols.TryGetValue(unitCode, out var symbol)
            ? $"{Number(quantity)} {symbol}"
            : Number(quantity);

    /// <summary>
    /// The line under an item: void mark, notes and timed minutes, joined; null when the item has
    /// none of them.
    /// </summary>
    public static string? NoteLine(string? notes, int? timedMinutes, bool isVoided)
    {
        var parts = new List<string>();
        if (isVoided) parts.Add("ملغي");
        if (!string.IsNullOrWhiteSpace(notes)) parts.Add(notes.Trim());
        if (timedMinutes is > 0) parts.Add($"{timedMinutes} دقيقة");
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }
}
