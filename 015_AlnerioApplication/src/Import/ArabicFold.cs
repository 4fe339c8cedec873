using System.Globalization;
using System.Text;

namespace Alnerio.Application.Import;

/// <summary>
/// Folds Arabic text and Arabic-Indic digits to canonical forms for matching imported values.
/// Variant letters and NFKD compatibility forms collapse to one code point, and combining marks,
/// tatweel and invisible format characters are dropped, so exact matching behaves identically
/// whether or not the sheet uses the variants.
///
/// .NET and JavaScript differ on what counts as whitespace (.NET also counts \u001C-\u001F
/// and misses \uFEFF), so this does not call string.Trim(): it replicates ECMAScript
/// \s (ES2015+): \t \n \v \f \r U+0020 U+00A0 U+FEFF U+1680 U+2000-U+200A U+2028 U+2029
/// U+202F U+205F U+3000. NEL (U+0085) is deliberately excluded.
///
/// Lone UTF-16 surrogates are replaced with U+FFFD before folding rather than passed through.
/// </summary>
public static class ArabicFold
{
    public static string Fold(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        // Lone surrogates are replaced first because normalizing a string that still contains them
        // throws.
        string s = WithoutLoneSurrogates(input).Normalize(NormalizationForm.FormKD);
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(s, i);
            bool isPair = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]);

            // Marks are dropped whole; an astral mark occupies two chars, so the low half is
            // skipped too.
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)
            {
                if (isPair)
                {
                    i++;
                }
            }
            else if (isPair)
            {
                // Astral characters are carried through whole so a high surrogate never
                // separates from its low half.
                sb.Append(s, i, 2);
                i++;
            }
            else
            {
                char c = s[i];
                // U+0640 is tatweel, a stretching character with no letter value.
                if (c != '\u0640' && !IsInvisibleFormat(c))
                {
                    sb.Append(Letter(c));
                }
            }
        }

        // Lower-casing happens after letter folding so Latin text in the same cell also matches
        // regardless of case.
        string lower = sb.ToString().ToLowerInvariant();

        var folded = new StringBuilder(lower.Length);
        bool pendingSpace = false;
        foreach (char c in lower)
        {
            if (IsJsWhiteSpace(c))
            {
                pendingSpace = folded.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                folded.Append(' ');
                pendingSpace = false;
            }

            // Digits are mapped in this last pass, so '٣' and '۳' both end as '3'.
            folded.Append(Digit(c));
        }

        return folded.ToString();
    }

    /// <summary>
    /// Bidi controls and zero-width characters (ALM, ZWSP to RLM, embeddings and overrides,
    /// isolates) that NFKD leaves in place although they carry no visible content.
    /// </summary>
    private static bool IsInvisibleFormat(char c) =>
        c is '\u061C' or (>= '\u200B' and <= '\u200F') or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069');

    /// <summary>
    /// Replaces each lone surrogate with U+FFFD, what .NET's UTF-8 encoding substitutes for it.
    /// </summary>
    private static string WithoutLoneSurrogates(string input)
    {
        StringBuilder? builder = null;
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            if (char.IsHighSurrogate(c) && i + 1 < input.Length && char.IsLowSurrogate(input[i + 1]))
            {
                builder?.Append(c).Append(input[i + 1]);
                i++;
                continue;
            }

            if (char.IsSurrogate(c))
            {
                // The builder is created only at the first lone surrogate, copying the clean
                // prefix; input without any is returned as the same instance.
                builder ??= new StringBuilder(input.Length).Append(input, 0, i);
                builder.Append('\uFFFD');
                continue;
            }

            builder?.Append(c);
        }

        return builder?.ToString() ?? input;
    }

    /// <summary>
    /// Maps Arabic-Indic (U+0660-U+0669) and Extended Arabic-Indic / Persian (U+06F0-U+06F9)
    /// digits to ASCII.
    /// </summary>
    public static char Digit(char c)
    {
        if (c is >= '٠' and <= '٩')
        {
            // Example: '٧' is U+0667, 7 past U+0660, so it maps to '7'.
            return (char)('0' + (c - '٠'));
        }

        if (c is >= '۰' and <= '۹')
        {
            return (char)('0' + (c - '۰'));
        }

        return c;
    }

    /// <summary>
    /// Variants collapse to one form each, so 'مدرسة' and 'مدرسه' fold to the same key.
    /// </summary>
    private static char Letter(char c) => c switch
    {
        'ٱ' => 'ا', // U+0671 → U+0627
        'ة' => 'ه', // U+0629 → U+0647
        'ى' => 'ي', // U+0649 → U+064A
        'ک' => 'ك', // U+06A9 → U+0643
        'ی' => 'ي', // U+06CC → U+064A
        'ھ' => 'ه', // U+06BE → U+0647
        _ => c,
    };

    internal static bool IsJsWhiteSpace(char c) => c is
        '\t' or '\n' or '\u000B' or '\u000C' or '\r' or ' '
        or '\u00A0' or '\u1680' or (>= '\u2000' and <= '\u200A')
        or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF';
}
