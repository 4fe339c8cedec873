/*
 * Turns uploaded CSV bytes into import rows keyed by column id. Read rejects oversized input, then
 * Decode converts the bytes to text (BOM, strict UTF-8, then a code-page fallback guarded by
 * CountUtf8). Sniff picks the delimiter from the first line, and Records lazily yields each record
 * with its starting line number. The first record is the header: it picks the sheet and the
 * header-to-column mapping. Every later non-blank record becomes a ParsedImportRow.
 */
using System.Text;
using Alnerio.Domain.Common;

namespace Alnerio.Application.Import;

/// <summary>
/// Reads a CSV into rows keyed by the columns its headers map to. An oversized file, an
/// undecodable byte, too many rows or columns, or an unclosed quote is refused here.
/// </summary>
public static class CsvImportReader
{
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes; the error message divides back to whole megabytes, giving
    /// 5.
    /// </summary>
    private const long MaxBytes = 5L * 1024 * 1024;
    private const int MaxRows = 1000;
    private const int MaxColumns = 30;

    static CsvImportReader()
    {
        // Registering this provider makes legacy code pages such as the one Decode falls back to
        // available to Encoding.GetEncoding; the static constructor runs once, before Read first
        // executes.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <param name="sheetKey">
    /// The sheet to read the file against; when null, the sheet is chosen from the headers.
    /// </param>
    public static ParsedImportFile Read(byte[] content, string? sheetKey)
    {
        if (content.Length > MaxBytes)
        {
            throw new DomainException("IMPORT_FILE_TOO_LARGE", $"The file is larger than {MaxBytes / (1024 * 1024)} MB.")
            {
                Details = new { maxMegabytes = MaxBytes / (1024 * 1024) },
            };
        }
        var text = Decode(content);
        // Records is a lazy iterator, so the too-many-columns and unclosed-quote errors surface
        // inside MoveNext, possibly after data rows have already been collected.
        using var records = Records(text, Sniff(text)).GetEnumerator();

        if (!records.MoveNext())
            throw new DomainException("IMPORT_WRONG_TEMPLATE", "The file has no header row.");

        var headerRow = records.Current.Cells;
        // An unknown sheetKey also yields null from FirstOrDefault and ends in the same
        // wrong-template error below.
        var sheet = sheetKey is null
            ? ImportHeaderMap.Choose(headerRow)
            : ImportColumns.All.FirstOrDefault(s => s.Key == sheetKey);
        if (sheet is null)
            throw new DomainException("IMPORT_WRONG_TEMPLATE", "The file's headers match no import sheet.");

        ImportHeaderMap.EnsureNoStrayLotColumns(sheet, headerRow);

        // Each entry pairs a cell index with a column id, so header columns without a mapping
        // never reach the row values.
        var columnOf = ImportHeaderMap.Map(sheet, headerRow);
        var namesByReference = ImportHeaderMap.NamesByReference(sheet, headerRow, columnOf);
        var rows = new List<ParsedImportRow>();
        while (records.MoveNext())
        {
            var (number, cells) = records.Current;
            // Rows whose cells are all blank, such as a line of only delimiters, are dropped and
            // do not count toward MaxRows.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            // The check runs before adding, so exactly 1000 non-blank data rows are accepted and
            // the 1001st throws.
            if (rows.Count == MaxRows)
                throw new DomainException("IMPORT_TOO_MANY_ROWS", $"At most {MaxRows} rows per sheet.")
                {
                    Details = new { maxRows = MaxRows },
                };

            var values = new Dictionary<string, string?>();
            foreach (var (columnIndex, columnId) in columnOf)
            {
                // A row shorter than the header gives null for its missing trailing cells;
                // whitespace-only cells also become null, and any other value is trimmed.
                var value = columnIndex < cells.Count ? cells[columnIndex] : null;
                values[columnId] = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            rows.Add(new ParsedImportRow(sheet.Key, number, values, [], namesByReference));
        }

        return new ParsedImportFile(rows);
    }

    /// <summary>
    /// BOM-detected UTF-16 or UTF-8; without a BOM the bytes are tried as strict UTF-8 first and
    /// fall back to Windows-1256. A file that is mostly valid UTF-8 with stray bytes, or that has
    /// a UTF-8 BOM and invalid bytes, is refused rather than guessed.
    /// </summary>
    private static string Decode(byte[] content)
    {
        if (content.Length >= 2 && content[0] == 0xFF && content[1] == 0xFE)
            return DecodeUtf16(content, bigEndian: false);
        if (content.Length >= 2 && content[0] == 0xFE && content[1] == 0xFF)
            return DecodeUtf16(content, bigEndian: true);

        var utf8Bom = content.Length >= 3
            && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF;
        var offset = utf8Bom ? 3 : 0;
        try
        {
            // throwOnInvalidBytes makes the decoder raise on the first bad sequence instead of
            // substituting replacement characters, which triggers the fallback below.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(content, offset, content.Length - offset);
        }
        catch (DecoderFallbackException)
        {
            if (utf8Bom) throw MixedEncoding();

            // Pure ASCII bytes count toward neither total. With 10 well-formed multi-byte
            // sequences and 1 stray byte, valid 10 > invalid 1 and the file is refused; with 0
            // valid and 3 invalid it falls through to the code page.
            var (valid, invalid) = CountUtf8(content);
            if (valid > invalid) throw MixedEncoding();

            return Encoding.GetEncoding(1256).GetString(content);
        }
    }

    private static DomainException MixedEncoding() =>
        new("IMPORT_FILE_ENCODING", "The file mixes UTF-8 with another encoding. Save it as CSV UTF-8 and try again.");

    private static string DecodeUtf16(byte[] content, bool bigEndian)
    {
        try
        {
            return new UnicodeEncoding(bigEndian, byteOrderMark: false, throwOnInvalidBytes: true)
                .GetString(content, 2, content.Length - 2);
        }
        catch (DecoderFallbackException)
        {
            // An invalid sequence, such as an unpaired surrogate, ends up here.
            throw new DomainException("IMPORT_FILE_UNREADABLE", "The file could not be read.");
        }
    }

    /// <summary>
    /// Counts the well-formed multi-byte UTF-8 sequences and the bytes that start none: a lone
    /// continuation byte, an overlong form, a surrogate, or anything past U+10FFFF.
    /// </summary>
    private static (int Valid, int Invalid) CountUtf8(byte[] b)
    {
        static bool Cont(byte x) => x >= 0x80 && x <= 0xBF;

        int valid = 0, invalid = 0, i = 0;
        while (i < b.Length)
        {
            var lead = b[i];
            if (lead < 0x80) { i++; continue; }

            var extra = 0;
            // 0xC0 and 0xC1 are left out because they could only begin overlong two-byte forms, so
            // they count as invalid.
            if (lead is >= 0xC2 and <= 0xDF)
            {
                if (i + 1 < b.Length && Cont(b[i + 1])) extra = 2;
            }
            else if (lead is >= 0xE0 and <= 0xEF)
            {
                // A second byte of at least 0xA0 after 0xE0 rules out overlong forms, and at most
                // 0x9F after 0xED rules out the surrogate range U+D800 to U+DFFF.
                if (i + 2 < b.Length
                    && Cont(b[i + 2])
                    && (lead switch
                        {
                            0xE0 => b[i + 1] is >= 0xA0 and <= 0xBF,
                            0xED => b[i + 1] is >= 0x80 and <= 0x9F,
                            _ => Cont(b[i + 1]),
                        }))
                    extra = 3;
            }
            else if (lead is >= 0xF0 and <= 0xF4
                && i + 3 < b.Length
                && Cont(b[i + 2]) && Cont(b[i + 3])
                && (lead switch
                    {
                        0xF0 => b[i + 1] is >= 0x90 and <= 0xBF,
                        0xF4 => b[i + 1] is >= 0x80 and <= 0x8F,
                        _ => Cont(b[i + 1]),
                    }))
                extra = 4;

            // A failed lead advances one byte, so continuation bytes after it are each counted as
            // invalid too. For example, C3 A9 counts one valid sequence, while a lone E9 followed
            // by ASCII counts one invalid byte.
            if (extra > 0) { valid++; i += extra; } else { invalid++; i++; }
        }
        return (valid, invalid);
    }

    /// <summary>
    /// Counts delimiters outside quotes on the first line only.
    /// </summary>
    private static char Sniff(string text)
    {
        int semis = 0, commas = 0, tabs = 0;
        var quoted = false;
        foreach (var c in text)
        {
            // A newline inside quotes does not stop the scan, and a doubled quote toggles twice,
            // which leaves the state unchanged.
            if (c == '"') { quoted = !quoted; continue; }
            if (quoted) continue;
            if (c is '\n' or '\r') break;
            if (c == ',') commas++;
            else if (c == ';') semis++;
            else if (c == '\t') tabs++;
        }
        // Ties favour commas: tabs must strictly beat both other counts and semicolons must beat
        // commas. For example, "a;b;c" gives 2 semicolons and 0 commas, so ';' is chosen.
        if (tabs > commas && tabs > semis) return '\t';
        if (semis > commas) return ';';
        return ',';
    }

    /// <summary>A character-level state machine: quoted cells, doubled quotes, CRLF.</summary>
    private static IEnumerable<(int LineNumber, List<string> Cells)> Records(string text, char delimiter)
    {
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        var line = 1;
        // line tracks physical lines, including newlines inside quoted cells; rowLine holds the
        // line where the current record began and is what gets reported.
        var rowLine = 1;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        cell.Append('"');
                        i++;
                    }
                    else quoted = false;
                }
                else
                {
                    if (c == '\n') line++;
                    cell.Append(c);
                }
                continue;
            }

            // A quote opens quoted mode even in the middle of a cell, and any text already in the
            // cell is kept. For example, ab"c,d" yields one cell, ab followed by c,d.
            if (c == '"') { quoted = true; continue; }
            if (c == delimiter)
            {
                row.Add(cell.ToString());
                cell.Clear();
                // The count is checked after adding, so the 30th delimiter throws; a record
                // therefore holds at most 30 cells.
                if (row.Count >= MaxColumns) throw TooManyColumns();
                continue;
            }
            // A CR outside quotes is dropped, so CRLF and LF both end a record, while a bare CR
            // ends nothing.
            if (c == '\r') continue;
            if (c == '\n')
            {
                row.Add(cell.ToString());
                cell.Clear();
                yield return (rowLine, row);
                row = [];
                line++;
                rowLine = line;
                continue;
            }
            cell.Append(c);
        }

        if (quoted)
            throw new DomainException("IMPORT_FILE_UNREADABLE", $"A quote opened on line {rowLine} is never closed.");

        // This yields a final record that has no trailing newline; a file ending in a newline
        // produces no extra empty record.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            yield return (rowLine, row);
        }
    }

    private static DomainException TooManyColumns() =>
        new("IMPORT_TOO_MANY_COLUMNS", $"At most {MaxColumns} columns.")
        {
            Details = new { maxColumns = MaxColumns },
        };
}
