// Stand-in for QuestPDF's text engine: word wrapping, a reduced Unicode bidi pass (strong
// Arabic/Hebrew vs Latin, numbers, neutrals, LRI/RLI/FSI...PDI isolates) and HarfBuzz shaping, so
// Arabic joins and right-to-left text reads in order. Fonts: the requested families when installed,
// else DejaVu Sans, else the system default; a run with glyphs the font lacks falls back per
// character through the font manager.
using System.Collections.Concurrent;
using HarfBuzzSharp;
using QuestPDF.Infrastructure;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuestPDF.Elements;

internal sealed class TextLayout
{
    private const float DefaultSize = 12f;

    /// <summary>Slack when fitting words, so a text laid out again at its own measured width wraps the same.</summary>
    private const float Tolerance = 0.01f;

    private sealed record Style(SKTypeface Typeface, float Size, float? LineHeightFactor, float LetterSpacingEm, SKColor Color);

    private sealed record Run(SKFont Font, ushort[] Glyphs, SKPoint[] Points, float Width, SKColor Color);

    private sealed record Line(List<Run> Runs, float Width, float Height, float Baseline, float MeasuredWidth);

    private readonly List<Line> _lines = [];

    public float Width { get; private set; }
    public float Height { get; private set; }

    public static TextLayout Lay(LayoutContext ctx, IReadOnlyList<Fluent.TextSpanDescriptor> spans, float maxWidth)
    {
        var styles = spans.Select(s => Resolve(ctx.DefaultStyle.Overlay(s.Style))).ToList();
        var text = new System.Text.StringBuilder();
        var styleOf = new List<int>();
        for (var i = 0; i < spans.Count; i++)
        {
            text.Append(spans[i].Text);
            styleOf.AddRange(Enumerable.Repeat(i, spans[i].Text.Length));
        }

        var layout = new TextLayout();
        var all = text.ToString();
        var start = 0;
        while (start <= all.Length)
        {
            var end = all.IndexOf('\n', start);
            if (end < 0) end = all.Length;
            var emptyStyle = start < styleOf.Count ? styles[styleOf[start]]
                : styles.Count > 0 ? styles[^1] : Resolve(ctx.DefaultStyle);
            layout.LayParagraph(all, styleOf, styles, start, end, maxWidth, ctx.RightToLeft, emptyStyle);
            start = end + 1;
        }
        layout.Width = layout._lines.Select(l => l.MeasuredWidth).DefaultIfEmpty(0).Max();
        layout.Height = layout._lines.Sum(l => l.Height);
        return layout;
    }

    public void Draw(SKCanvas canvas, float x, float y, float width, bool rightToLeft)
    {
        foreach (var line in _lines)
        {
            var cursor = rightToLeft ? x + width - line.Width : x;
            foreach (var run in line.Runs)
            {
                if (run.Glyphs.Length > 0)
                {
                    using var builder = new SKTextBlobBuilder();
                    builder.AddPositionedRun(run.Glyphs, run.Font, run.Points);
                    using var blob = builder.Build();
                    using var paint = new SKPaint { Color = run.Color, IsAntialias = true };
                    if (blob is not null) canvas.DrawText(blob, cursor, y + line.Baseline, paint);
                }
                cursor += run.Width;
            }
            y += line.Height;
        }
    }

    private void LayParagraph(string s, List<int> styleOf, List<Style> styles, int start, int end, float maxWidth,
        bool rtl, Style emptyStyle)
    {
        var levels = ResolveLevels(s, start, end, rtl, out var hidden);

        // Greedy wrapping at whitespace; a word wider than the line is cut between characters.
        var linesBefore = _lines.Count;
        var lineStart = -1; // first word of the current line, -1 while it has none
        var lineEnd = start;
        float lineWidth = 0;
        float wordsWidth = 0; // the line's width up to its last word (trailing spaces excluded)
        var i = start;
        while (i < end)
        {
            var j = i;
            var space = char.IsWhiteSpace(s[i]);
            while (j < end && char.IsWhiteSpace(s[j]) == space) j++;
            var w = MeasureRange(s, styleOf, styles, i, j);
            if (space)
            {
                if (lineStart >= 0) lineWidth += w;
                i = j;
                continue;
            }
            if (lineStart >= 0 && lineWidth + w > maxWidth + Tolerance)
            {
                AddLine(s, styleOf, styles, levels, hidden, lineStart, lineEnd, rtl, emptyStyle, wordsWidth);
                lineStart = -1;
                lineWidth = 0;
                continue;
            }
            if (lineStart < 0 && w > maxWidth + Tolerance)
            {
                var k = i + 1;
                while (k < j && MeasureRange(s, styleOf, styles, i, k + 1) <= maxWidth + Tolerance) k++;
                AddLine(s, styleOf, styles, levels, hidden, i, k, rtl, emptyStyle, MeasureRange(s, styleOf, styles, i, k));
                i = k;
                continue;
            }
            if (lineStart < 0) lineStart = i;
            lineWidth += w;
            wordsWidth = lineWidth;
            lineEnd = j;
            i = j;
        }
        if (lineStart >= 0)
            AddLine(s, styleOf, styles, levels, hidden, lineStart, lineEnd, rtl, emptyStyle, wordsWidth);
        else if (_lines.Count == linesBefore)
            AddLine(s, styleOf, styles, levels, hidden, start, start, rtl, emptyStyle, 0);
    }

    private void AddLine(string s, List<int> styleOf, List<Style> styles, int[] levels, bool[] hidden,
        int start, int end, bool rtl, Style emptyStyle, float measuredWidth)
    {
        // Visual order (rule L2): from the highest level down to 1, reverse every stretch at or
        // above that level.
        var order = Enumerable.Range(start, end - start).Where(k => !hidden[k]).ToList();
        var max = order.Select(k => levels[k]).DefaultIfEmpty(0).Max();
        for (var level = max; level >= 1; level--)
        {
            for (var a = 0; a < order.Count;)
            {
                if (levels[order[a]] < level) { a++; continue; }
                var b = a;
                while (b < order.Count && levels[order[b]] >= level) b++;
                order.Reverse(a, b - a);
                a = b;
            }
        }

        var runs = new List<Run>();
        float ascent = 0, descent = 0, height = 0;
        for (var a = 0; a < order.Count;)
        {
            var first = order[a];
            var odd = levels[first] % 2 == 1;
            var b = a + 1;
            while (b < order.Count && levels[order[b]] == levels[first] && styleOf[order[b]] == styleOf[first]
                   && order[b] == order[b - 1] + (odd ? -1 : 1)) b++;
            var from = odd ? order[b - 1] : first;
            var to = (odd ? first : order[b - 1]) + 1;
            var style = styles[styleOf[first]];
            var run = Shape(s[from..to], style, odd);
            runs.Add(run);
            Measure(style, run.Font, ref ascent, ref descent, ref height);
            a = b;
        }
        if (runs.Count == 0)
        {
            using var font = new SKFont(emptyStyle.Typeface, emptyStyle.Size);
            Measure(emptyStyle, font, ref ascent, ref descent, ref height);
        }

        var baseline = (height - (ascent + descent)) / 2 + ascent;
        _lines.Add(new Line(runs, runs.Sum(r => r.Width), height, baseline, measuredWidth));
    }

    private static void Measure(Style style, SKFont font, ref float ascent, ref float descent, ref float height)
    {
        var metrics = font.Metrics;
        ascent = MathF.Max(ascent, -metrics.Ascent);
        descent = MathF.Max(descent, metrics.Descent);
        var natural = metrics.Descent - metrics.Ascent + metrics.Leading;
        height = MathF.Max(height, style.LineHeightFactor is { } f ? style.Size * f : natural);
    }

    private static float MeasureRange(string s, List<int> styleOf, List<Style> styles, int start, int end)
    {
        float width = 0;
        for (var a = start; a < end;)
        {
            var b = a + 1;
            while (b < end && styleOf[b] == styleOf[a]) b++;
            width += Shape(s[a..b], styles[styleOf[a]], false).Width;
            a = b;
        }
        return width;
    }

    private static Run Shape(string text, Style style, bool rightToLeft)
    {
        var typeface = style.Typeface;
        var probe = new SKFont(typeface, style.Size);
        // Only the first character the font lacks chooses a fallback typeface, and the whole run
        // is then shaped with it, so characters that need yet another font still get no glyph;
        // QuestPDF's own fallback splits text between fonts character by character.
        var missing = text.FirstOrDefault(c => !char.IsWhiteSpace(c) && !char.IsControl(c) && probe.GetGlyph(c) == 0);
        if (missing != default)
        {
            typeface = SKFontManager.Default.MatchCharacter(typeface.FamilyName, typeface.FontStyle, null, missing) ?? typeface;
            probe.Dispose();
            probe = new SKFont(typeface, style.Size);
        }
        var font = probe;
        font.Subpixel = true;

        using var buffer = new HarfBuzzSharp.Buffer();
        buffer.AddUtf16(text);
        buffer.GuessSegmentProperties();
        buffer.Direction = rightToLeft ? Direction.RightToLeft : Direction.LeftToRight;
        var result = Shaper(typeface).Shape(buffer, font);

        var glyphs = result.Codepoints.Select(g => (ushort)g).ToArray();
        var points = result.Points.ToArray();
        var width = result.Width;
        if (!rightToLeft && style.LetterSpacingEm != 0)
        {
            // Letter spacing is a fraction of the font size after every glyph (not inside joined
            // right-to-left script).
            var spacing = style.LetterSpacingEm * style.Size;
            for (var g = 0; g < points.Length; g++) points[g].X += spacing * g;
            width += spacing * points.Length;
        }
        return new Run(font, glyphs, points, width, style.Color);
    }

    // ---------- reduced bidi ----------

    private enum Kind { L, R, Number, Neutral }

    private static Kind Classify(char c)
    {
        // Only these blocks are read as right to left, and only ASCII, Arabic-Indic and extended
        // Arabic-Indic digits as numbers, with every other letter taken as left to right; the
        // Unicode bidi algorithm takes these classes from the character database instead.
        if (c is >= '0' and <= '9' or >= '\u0660' and <= '\u0669' or >= '\u06F0' and <= '\u06F9') return Kind.Number;
        if (c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF') return Kind.R;
        if (char.IsLetter(c)) return Kind.L;
        return Kind.Neutral;
    }

    /// <summary>Embedding level per character (even = left to right); isolate marks are hidden.</summary>
    private static int[] ResolveLevels(string s, int start, int end, bool rtl, out bool[] hidden)
    {
        var n = s.Length;
        var kinds = new Kind[n];
        var forced = new int[n];
        hidden = new bool[n];
        var isolates = new Stack<int>();
        var lLevel = rtl ? 2 : 0;
        for (var i = start; i < end; i++)
        {
            var c = s[i];
            forced[i] = -1;
            kinds[i] = Kind.Neutral;
            switch (c)
            {
                // FSI is handled exactly like LRI here, whereas the Unicode bidi algorithm gives
                // FSI the direction of the first strong character inside it; a nested isolate also
                // does not raise the level above the one around it.
                case '\u2066' or '\u2068': isolates.Push(rtl ? 2 : 0); hidden[i] = true; continue;
                case '\u2067': isolates.Push(1); hidden[i] = true; continue;
                case '\u2069': if (isolates.Count > 0) isolates.Pop(); hidden[i] = true; continue;
                // These marks are simply dropped, while in the Unicode bidi algorithm LRM is a
                // strong left-to-right character and RLM and ALM are strong right-to-left ones
                // that steer the neutrals next to them.
                case '\u200E' or '\u200F' or '\u061C': hidden[i] = true; continue;
            }
            // Every character inside an isolate gets the isolate's single level and is never
            // classified, so a right-to-left word inside an LRI is not reversed, whereas the bidi
            // algorithm resolves an isolate's contents as a paragraph of their own.
            if (isolates.Count > 0) { forced[i] = isolates.Peek(); continue; }
            kinds[i] = Classify(c);
        }

        // Number separators and terminators: "1,234.50", "#42", "15%".
        for (var i = start; i < end; i++)
        {
            if (kinds[i] != Kind.Neutral || forced[i] >= 0 || hidden[i]) continue;
            var c = s[i];
            var p = i - 1;
            while (p >= start && hidden[p]) p--;
            var q = i + 1;
            while (q < end && hidden[q]) q++;
            var prevNum = p >= start && kinds[p] == Kind.Number;
            var nextNum = q < end && kinds[q] == Kind.Number;
            if ((c is ',' or '.' or ':' or '/' or '\u066B' or '\u066C' && prevNum && nextNum)
                || (c is '#' or '%' or '\u066A' or '$' or '+' && (prevNum || nextNum)))
                kinds[i] = Kind.Number;
        }

        // Strong direction each character lends to neutrals (numbers after a Latin letter count as
        // Latin, otherwise as right to left), and the levels of the strong ones.
        var levels = new int[n];
        var dir = new Kind[n];
        var prevStrong = rtl ? Kind.R : Kind.L;
        for (var i = start; i < end; i++)
        {
            if (forced[i] >= 0) { levels[i] = forced[i]; dir[i] = Kind.Neutral; continue; }
            switch (kinds[i])
            {
                case Kind.R: levels[i] = 1; dir[i] = Kind.R; prevStrong = Kind.R; break;
                case Kind.L: levels[i] = lLevel; dir[i] = Kind.L; prevStrong = Kind.L; break;
                case Kind.Number:
                    levels[i] = prevStrong == Kind.L ? lLevel : 2;
                    dir[i] = prevStrong == Kind.L ? Kind.L : Kind.R;
                    break;
                default: dir[i] = Kind.Neutral; break;
            }
        }
        var edge = rtl ? Kind.R : Kind.L;
        for (var i = start; i < end;)
        {
            if (dir[i] != Kind.Neutral || forced[i] >= 0) { i++; continue; }
            var j = i;
            while (j < end && dir[j] == Kind.Neutral && forced[j] < 0) j++;
            var before = Enumerable.Range(start, i - start).Reverse().Select(k => dir[k]).FirstOrDefault(d => d != Kind.Neutral, edge);
            var after = Enumerable.Range(j, end - j).Select(k => dir[k]).FirstOrDefault(d => d != Kind.Neutral, edge);
            var level = before == after ? (before == Kind.R ? 1 : lLevel) : (rtl ? 1 : 0);
            for (var k = i; k < j; k++) levels[k] = level;
            i = j;
        }
        return levels;
    }

    // ---------- fonts ----------

    private static readonly ConcurrentDictionary<string, SKTypeface> Typefaces = new();
    private static readonly ConcurrentDictionary<SKTypeface, SKShaper> Shapers = new();

    private static SKShaper Shaper(SKTypeface typeface) => Shapers.GetOrAdd(typeface, t => new SKShaper(t));

    private static Style Resolve(TextStyle style)
    {
        var bold = style.IsBold ?? false;
        var families = style.Families ?? [];
        var typeface = Typefaces.GetOrAdd((bold ? "b|" : "r|") + string.Join("|", families), _ => FindTypeface(families, bold));
        return new Style(typeface, style.Size ?? DefaultSize, style.LineHeightFactor, style.LetterSpacingEm ?? 0,
            SKColor.Parse(style.Color ?? Helpers.Colors.Black));
    }

    private static SKTypeface FindTypeface(string[] families, bool bold)
    {
        var fontStyle = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        foreach (var family in families.Append("DejaVu Sans"))
        {
            var match = SKFontManager.Default.MatchFamily(family, fontStyle);
            if (match is not null && string.Equals(match.FamilyName, family, StringComparison.OrdinalIgnoreCase))
                return match;
        }
        return SKFontManager.Default.MatchFamily(null, fontStyle) ?? SKTypeface.Default;
    }
}
