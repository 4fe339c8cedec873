using System.Text;

namespace Alnerio.Application.Common.Export;

/// <summary>
/// RFC 4180 reports for the operator's spreadsheet. Two edges are specific to Arabic:
/// the byte-order mark — Excel opens a UTF-8 file without one as the local codepage, which
/// turns every Arabic cell into mojibake — and formula injection, because these reports are
/// written from data an outsider may have typed (a customer name, a product name) into a
/// spreadsheet someone then opens. The mark ships in a query response as a leading U+FEFF and
/// in a download as the EF BB BF preamble; nothing outside a delimited record needs quoting.
/// </summary>
public static class CsvExport
{
    /// <summary>
    /// A cell value made safe for a spreadsheet.
    ///
    /// Two escapes apply, and they stack: the formula guard first, then quoting for values
    /// that hold a quote, a comma or a line break.
    /// </summary>
    public static string Escape(string value)
    {
        // The apostrophe goes on before quoting, so "=1,2" becomes "'=1,2", which is then wrapped
        // in quotes.
        var safe = NeedsFormulaGuard(value) ? "'" + value : value;
        return safe.Contains('"') || safe.Contains(',') || safe.Contains('\n') || safe.Contains('\r')
            ? "\"" + safe.Replace("\"", "\"\"") + "\""
            : safe;
    }

    /// <summary>
    /// Excel treats a cell starting "=", "+" or "@" as a formula, and a tab or carriage return
    /// leading into one. A leading "+" or "-" is guarded only when the value is not a plain number.
    /// </summary>
    private static bool NeedsFormulaGuard(string value)
    {
        // An empty value has no first character and never needs a guard.
        if (string.IsNullOrEmpty(value)) return false;
        var first = value[0];
        if (first is '\t' or '\r' or '=' or '@') return true;
        // For example, "-12.5" stays as it is, while "-A1" or "+cmd" gets the apostrophe.
        return first is '+' or '-' && !IsInvariantNumber(value);
    }

    /// <summary>Signs, decimal points and thousands separators in the invariant culture; no
    /// exponents, no percent.</summary>
    private static bool IsInvariantNumber(string value) =>
        decimal.TryParse(value, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// LF rows, a BOM and a trailing newline (RFC 4180 allows the missing trailing break, and
    /// every Arabic-capable reader tolerates the terminator).
    /// </summary>
    public static byte[] Build(string headerLine, IEnumerable<string> rows)
    {
        var sb = new StringBuilder();
        // The BOM is added as a character, and UTF8.GetBytes encodes it as EF BB BF at the front
        // of the output.
        sb.Append('\uFEFF');
        sb.Append(headerLine).Append('\n');
        foreach (var row in rows)
            sb.Append(row).Append('\n');
        // Rows are appended as given, so each one must already be joined from escaped cells.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
