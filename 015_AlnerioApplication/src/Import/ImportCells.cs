using System.Globalization;

namespace Alnerio.Application.Import;

/// <summary>A date cell once read: its shape, the day it names and that day as yyyy-MM-dd.</summary>
public readonly record struct ImportDate(ImportDateKind Kind, DateTime Stored, string Canonical)
{
    public static readonly ImportDate Empty = new(ImportDateKind.Empty, default, string.Empty);
    public static readonly ImportDate Invalid = new(ImportDateKind.Invalid, default, string.Empty);
}

/// <summary>A number cell once read; an ambiguous one carries both of its readings.</summary>
public readonly record struct ImportNumber(ImportNumberKind Kind, decimal Value, string Grouped, string Decimal)
{
    public static readonly ImportNumber Empty = new(ImportNumberKind.Empty, 0, string.Empty, string.Empty);
    public static readonly ImportNumber Invalid = new(ImportNumberKind.Invalid, 0, string.Empty, string.Empty);
}

/// <summary>
/// How a cell's text is read, the same way by every reader: the workbook, the CSV, the
/// validator and the plan.
/// </summary>
public static class ImportCells
{
    /// <summary>The text without the whitespace around it (the ECMAScript set, as
    /// <see cref="ArabicFold"/> uses); empty for null.</summary>
    public static string TrimCell(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        int start = 0, end = value.Length;
        while (start < end && ArabicFold.IsJsWhiteSpace(value[start])) start++;
        while (end > start && ArabicFold.IsJsWhiteSpace(value[end - 1])) end--;
        return value[start..end];
    }

    /// <summary>
    /// A decimal in invariant or comma-decimal form, Arabic-Indic digits and separators folded.
    /// A single comma followed by exactly three digits reads both as a thousands group and as
    /// a decimal comma, so it is ambiguous rather than guessed.
    /// </summary>
    public static ImportNumber ReadNumber(string? cell)
    {
        var text = TrimCell(cell);
        if (text.Length == 0)
            return ImportNumber.Empty;

        var folded = new string(text.Select(ArabicFold.Digit).ToArray())
            .Replace('\u066B', '.')   // Arabic decimal separator
            .Replace('\u066C', ',')   // Arabic thousands separator
            .Replace('\u060C', ',');  // Arabic comma

        var sign = string.Empty;
        if (folded[0] is '-' or '+')
        {
            sign = folded[0] == '-' ? "-" : string.Empty;
            folded = folded[1..];
        }
        if (folded.Length == 0 || folded.Any(c => !(char.IsAsciiDigit(c) || c is '.' or ',')))
            return ImportNumber.Invalid;

        int dots = folded.Count(c => c == '.'), commas = folded.Count(c => c == ',');
        string? invariant;
        if (commas == 0)
        {
            // One dot is a decimal point; several with groups of three are thousands groups.
            invariant = dots <= 1 ? folded : Grouped(folded, '.', null);
        }
        else if (dots == 0)
        {
            if (commas == 1)
            {
                var at = folded.IndexOf(',');
                var after = folded.Length - at - 1;
                if (after == 3 && at > 0 && at <= 3)
                {
                    var grouped = Parse(sign + folded.Replace(",", string.Empty));
                    var asDecimal = Parse(sign + folded.Replace(',', '.'));
                    if (grouped is null || asDecimal is null)
                        return ImportNumber.Invalid;
                    return new ImportNumber(ImportNumberKind.Ambiguous, 0,
                        Format(grouped.Value), Format(asDecimal.Value));
                }
                // Any other single comma is a decimal comma.
                invariant = after > 0 && at > 0 ? folded.Replace(',', '.') : null;
            }
            else
            {
                invariant = Grouped(folded, ',', null);
            }
        }
        else
        {
            // Both separators: the last one is the decimal point, the other groups thousands.
            var decimalMark = folded.LastIndexOf('.') > folded.LastIndexOf(',') ? '.' : ',';
            var groupMark = decimalMark == '.' ? ',' : '.';
            if (folded.Count(c => c == decimalMark) != 1)
                return ImportNumber.Invalid;
            var split = folded.LastIndexOf(decimalMark);
            invariant = Grouped(folded[..split], groupMark, folded[(split + 1)..]);
        }

        if (invariant is null || Parse(sign + invariant) is not { } value)
            return ImportNumber.Invalid;
        return new ImportNumber(ImportNumberKind.Number, value, string.Empty, string.Empty);
    }

    /// <summary>The digits of a grouped integer part (groups of three after the first of one to
    /// three), with an optional fraction; null when the groups are malformed.</summary>
    private static string? Grouped(string integer, char mark, string? fraction)
    {
        var groups = integer.Split(mark);
        if (groups[0].Length is < 1 or > 3 || groups.Skip(1).Any(g => g.Length != 3))
            return null;
        if (fraction is not null && (fraction.Length == 0 || !fraction.All(char.IsAsciiDigit)))
            return null;
        var digits = string.Concat(groups);
        return fraction is null ? digits : $"{digits}.{fraction}";
    }

    private static decimal? Parse(string text) =>
        decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var value) ? value : null;

    private static string Format(decimal value) =>
        value.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// A date written yyyy-MM-dd (what the workbook writes for a date cell) or day first,
    /// dd/MM/yyyy, as the column's help asks; '-' and '.' separate a day-first date too.
    /// </summary>
    public static ImportDate ReadDate(string? cell)
    {
        var text = new string(TrimCell(cell).Select(ArabicFold.Digit).ToArray());
        if (text.Length == 0)
            return ImportDate.Empty;

        // A time part a spreadsheet may attach is not part of the day.
        var space = text.IndexOfAny([' ', 'T']);
        if (space > 0)
            text = text[..space];

        if (DateParts(text) is not { } parts)
            return ImportDate.Invalid;
        var (year, month, day) = parts.YearFirst
            ? (parts.A, parts.B, parts.C)
            : (parts.C, parts.B, parts.A);
        return Make(year, month, day);
    }

    private static ImportDate Make(int year, int month, int day)
    {
        if (year is < 1900 or > 9999 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
            return ImportDate.Invalid;
        var date = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
        return new ImportDate(ImportDateKind.Date, date,
            date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>The three numbers of a date, and whether the year comes first.</summary>
    private static (int A, int B, int C, bool YearFirst)? DateParts(string text)
    {
        var pieces = text.Split('/', '-', '.');
        if (pieces.Length != 3 || pieces.Any(p => p.Length == 0 || p.Length > 4 || !p.All(char.IsAsciiDigit)))
            return null;
        int a = int.Parse(pieces[0], CultureInfo.InvariantCulture);
        int b = int.Parse(pieces[1], CultureInfo.InvariantCulture);
        int c = int.Parse(pieces[2], CultureInfo.InvariantCulture);
        if (pieces[0].Length == 4) return (a, b, c, true);
        if (pieces[2].Length == 4) return (a, b, c, false);
        return null;
    }

    /// <summary>
    /// A sheet whose day-first dates include one that can only be read month first (its second
    /// number above 12, its first at most 12) was written month first: every day-first date
    /// of that column is then held, flagged IMPORT_DATE_ORDER on its row, rather than read
    /// the wrong way round.
    /// </summary>
    public static void MarkMonthFirstDates(IReadOnlyList<ParsedImportRow> rows)
    {
        var dateColumns = ImportColumns.All
            .SelectMany(s => s.Columns.Where(c => c.Type == ImportColumnType.Date).Select(c => (Sheet: s.Key, c.Id)));
        foreach (var (sheet, columnId) in dateColumns)
        {
            var dayFirst = rows
                .Where(r => r.Sheet == sheet)
                .Select(r => (Row: r, Parts: r.Cells.TryGetValue(columnId, out var v)
                    ? DateParts(new string(TrimCell(v).Split(' ', 'T')[0].Select(ArabicFold.Digit).ToArray()))
                    : null))
                .Where(x => x.Parts is { YearFirst: false })
                .ToList();
            if (!dayFirst.Any(x => x.Parts!.Value is { A: <= 12, B: > 12 and <= 31 }))
                continue;
            foreach (var (row, _) in dayFirst)
                if (!row.Problems.Any(p => p.ColumnId == columnId && p.Code == "IMPORT_DATE_ORDER"))
                    row.Problems.Add(new ImportProblem(columnId, "IMPORT_DATE_ORDER",
                        new Dictionary<string, string> { ["value"] = TrimCell(row.Cells[columnId]) }));
        }
    }
}
