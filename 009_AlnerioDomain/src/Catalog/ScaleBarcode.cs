using System.Buffers;
using System.Globalization;

namespace Alnerio.Domain.Catalog;

/// <summary>
/// An EAN-13 barcode printed by a weighing scale — the label encodes a product
/// and its weighed or count value. Per <c>prd/BARCODE-SCALE-STANDARD.md</c>
/// (v1.0, Alnerio §18): 13 digits, GS1 check digit, prefix 22 → value is a
/// decimal kilogram, prefix 23 → value is a count; anything else raw-passes.
/// </summary>
public sealed record ScaleBarcodeReading(ScaleBarcodeRule Rule, string ScaleCode, decimal Value);

/// <summary>
/// Readings are produced only for exactly 13 ASCII digits; everything else passes through as null.
/// </summary>
public static class ScaleBarcode
{
    /// <summary>The longest normalized internal code (SSOT §11).</summary>
    public const int ScaleCodeMaxLength = 16;

    /// <summary>True when <paramref name="code"/> is 13 digits with a valid GS1 check digit.</summary>
    public static bool IsValidEan13(string? code)
    {
        // char.IsAsciiDigit excludes Arabic-Indic digits, so an unfolded Arabic scan is not an
        // EAN-13 here.
        if (code is null || code.Length != 13 || !code.All(char.IsAsciiDigit))
            return false;
        var sum = 0;
        // Weights alternate 1,3 from the left over the first 12 digits; e.g. digits summing to 89
        // give check digit (10 − 9) % 10 = 1.
        for (var i = 0; i < 12; i++)
            sum += (code[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // The outer % 10 maps a remainder of 0 to check digit 0 instead of 10.
        return (10 - sum % 10) % 10 == code[12] - '0';
    }

    /// <summary>
    /// Reduces a printed internal code to its stable identity: trims, folds
    /// Arabic-Indic / Extended-Arabic digits to ASCII (a hardware-keyboard /
    /// wrong-layout fidelity defense, <c>prd/SCALE-SETUP.md</c> §2 — the router
    /// never rewrites a scan, so dedup folds instead), and drops leading zeros
    /// (the GS1-128 form carries two where EAN-13 carries one — the same
    /// physical printing must dedup across formats) keeping at least one digit.
    /// Null stays null: an internal-encoded product has no stable code.
    /// </summary>
    public static string? NormalizeCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;
        // Trim comes before folding so surrounding spaces never survive; "0042" becomes "42".
        var folded = FoldDigits(code.Trim()).TrimStart('0');
        // An all-zero code such as "000" keeps one digit, "0", instead of becoming empty.
        return folded.Length > 0 ? folded : "0";
    }

    /// <summary>
    /// Folds Arabic-Indic and Extended-Arabic digits to ASCII; every other character is
    /// untouched — a generic fold, never a layout-specific rewrite (ADR-018).
    /// </summary>
    public static string FoldDigits(string text) =>
        string.Create(text.Length, text, (span, source) =>
        {
            // Length is preserved because each char maps to exactly one char, which string.Create
            // relies on.
            for (var i = 0; i < source.Length; i++)
            {
                var ch = source[i];
                span[i] = ch switch
                {
                    >= '\u0660' and <= '\u0669' => (char)('0' + (ch - '\u0660')),
                    >= '\u06F0' and <= '\u06F9' => (char)('0' + (ch - '\u06F0')),
                    _ => ch,
                };
            }
        });

    /// <summary>
    /// Parses a scanned string against <paramref name="rules"/>. Only a real
    /// 13-digit number with a known prefix is a reading — <c>null</c> for
    /// anything else (including right-prefix-wrong-length), the raw-pass
    /// invariant. A matching prefix whose EAN-13 check digit fails returns
    /// <c>null</c> with <paramref name="badCheckDigit"/> set so the caller can
    /// name the rule in its warning.
    /// </summary>
    public static ScaleBarcodeReading? TryParse(
        string? code, IEnumerable<ScaleBarcodeRule> rules, out bool badCheckDigit)
    {
        badCheckDigit = false;
        // Null is treated as empty and so returns null with badCheckDigit false.
        var trimmed = (code ?? string.Empty).Trim();
        if (trimmed.Length != 13 || !trimmed.All(char.IsAsciiDigit))
            return null;

        // The longest matching prefix wins; among equal lengths the lowest SortOrder wins, so "2"
        // never shadows "22".
        var rule = rules
            .Where(r => r.IsActive && trimmed.StartsWith(r.Prefix, StringComparison.Ordinal))
            .OrderByDescending(r => r.Prefix.Length)
            .ThenBy(r => r.SortOrder)
            .FirstOrDefault();
        if (rule is null)
            return null;
        // The prefix is matched before the check digit, so badCheckDigit is only set for a
        // recognised rule.
        if (!IsValidEan13(trimmed))
        {
            badCheckDigit = true;
            return null;
        }

        // Substring throws if Prefix.Length + CodeLength + ValueLength exceeds 13; rules must fit
        // the 13 digits.
        var scaleCode = trimmed.Substring(rule.Prefix.Length, rule.CodeLength);
        var digits = trimmed.Substring(rule.Prefix.Length + rule.CodeLength, rule.ValueLength);
        // Each value is all ASCII digits, so parsing cannot fail on format; e.g. "01250" with
        // ValueDecimals 3 becomes 1.250.
        var value = (decimal)long.Parse(digits, CultureInfo.InvariantCulture);
        // Repeated division by 10 keeps exact decimal scale, unlike a double power of ten.
        for (var i = 0; i < rule.ValueDecimals; i++)
            value /= 10m;
        // NormalizeCode is non-null here because scaleCode is digits only, though a zero-length
        // CodeLength would yield null.
        return new ScaleBarcodeReading(rule, NormalizeCode(scaleCode)!, value);
    }
}
