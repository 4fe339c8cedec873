using System.Text.RegularExpressions;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Common;

namespace Alnerio.Domain.Automation;

/// <summary>
/// A ticket status code — lower-case letters, digits and underscores, starting with a letter,
/// at most <see cref="MaxLength"/> characters.
/// </summary>
public static partial class TicketStatusCodes
{
    public const int MaxLength = 50;

    /// <summary>
    /// The pattern's {0,49} plus the leading letter give MaxLength 50; \z rejects a trailing
    /// newline, which $ would let through.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9_]{0,49}\z")]
    private static partial Regex Format();

    [GeneratedRegex(@"^#[0-9A-Fa-f]{6}\z")]
    private static partial Regex ColorFormat();

    /// <summary>
    /// True when the value is a well-formed status code.
    /// </summary>
    public static bool IsValid(string? code) => code is not null && Format().IsMatch(code);

    /// <summary>
    /// True when the value is a six-digit hex colour starting with '#'.
    /// </summary>
    public static bool IsValidColor(string? color) =>
        color is not null && ColorFormat().IsMatch(color);

    /// <summary>
    /// A code derived from a name: lower-case ASCII letters and digits are kept, every other
    /// run of characters becomes a single underscore. A name with nothing a code can carry
    /// gives an empty string.
    /// </summary>
    public static string FromName(string? name)
    {
        var sb = new System.Text.StringBuilder();
        var lastUnderscore = false;
        // ToLowerInvariant runs first, so upper-case ASCII letters are kept. Non-ASCII letters
        // become separators, and separators before the first kept character are dropped.
        foreach (var ch in (name ?? string.Empty).Trim().ToLowerInvariant())
        {
            if (char.IsAsciiLetterLower(ch) || char.IsAsciiDigit(ch))
            {
                sb.Append(ch);
                lastUnderscore = false;
            }
            else if (sb.Length > 0 && !lastUnderscore)
            {
                sb.Append('_');
                lastUnderscore = true;
            }
        }
        // Example: "Closed — Paid!" gives "closed_paid" once the trailing underscore is trimmed.
        var code = sb.ToString().Trim('_');
        if (code.Length == 0)
            return string.Empty;
        // A code may not start with a digit — prefix rather than reject, so "24/7" still
        // gets a usable code.
        if (code[0] is >= '0' and <= '9')
            code = "s_" + code;
        // Cutting to 50 characters can leave a trailing underscore, which is trimmed. The "s_"
        // prefix counts toward the length.
        return code.Length <= MaxLength ? code : code[..MaxLength].TrimEnd('_');
    }

    /// <summary>
    /// <paramref name="code"/> if nothing holds it yet, otherwise the first free numbered
    /// variant of it (<c>closed</c> → <c>closed_2</c> → <c>closed_3</c>) that still fits
    /// the length.
    /// </summary>
    public static string Unique(string code, IEnumerable<string> taken)
    {
        EnsureValid(code);
        // Ordinal comparison: codes that differ only in case count as distinct.
        var holders = new HashSet<string>(taken, StringComparer.Ordinal);
        if (!holders.Contains(code))
            return code;
        // The loop ends because the taken set is finite. Example: with "closed" and "closed_2"
        // taken, the result is "closed_3".
        for (var n = 2;; n++)
        {
            var suffix = $"_{n}";
            // Long codes are cut to leave room for the suffix; a 50-character code becomes its
            // first 48 characters plus "_2".
            var candidate = code.Length + suffix.Length > MaxLength
                ? code[..(MaxLength - suffix.Length)].TrimEnd('_') + suffix
                : code + suffix;
            if (!holders.Contains(candidate))
                return candidate;
        }
    }

    public static void EnsureValid(string? code)
    {
        if (!IsValid(code))
            throw new DomainException(
                "STATUS_CODE_INVALID",
                "A status code must be lower-case letters, digits and underscores, starting with a letter (max 50).")
            {
                Details = new { code }
            };
    }
}
