/*
 * Builds a localized Excel template for the setup import and reads filled-in workbooks back into
 * plain row values. BuildTemplate writes four kinds of sheet in this order: a help sheet, a hidden
 * Lists sheet holding the template mark and the drop-down values, one protected data sheet per
 * requested kind, and an example sheet. Read checks the package size before ClosedXML loads it.
 * ReadLoaded then picks each visible sheet's kind by its name or by its headers, and ReadSheet
 * turns the sheet's used cells into numbered rows. All sheets share one used-cell budget through a
 * ref counter, and each sheet is capped at 1000 rows.
 */
using System.Globalization;
using Alnerio.Application.Import;
using Alnerio.Domain.Common;
using ClosedXML.Excel;

namespace Alnerio.Infrastructure.Import;

/// <summary>
/// The only place ClosedXML touches the import. It is read-back by the rest of the code as plain
/// values, so nothing downstream needs to know what produced them.
/// </summary>
public sealed class ClosedXmlImportWorkbook : IImportWorkbook
{
    /// <summary>
    /// The reader uses this name both to find the template mark and to skip the sheet as data.
    /// </summary>
    public const string ListsSheet = "Lists";

    /// <summary>
    /// Limit on used cells across the whole workbook. It goes to the package census before loading
    /// and is counted again in ReadSheet.
    /// </summary>
    private readonly int maxUsedCells;

    public ClosedXmlImportWorkbook(int maxUsedCells = 200000) =>
        this.maxUsedCells = maxUsedCells;

    public byte[] BuildTemplate(ImportTemplateRequest request)
    {
        // Any language code starting with "ar", such as "ar-SA", gives right-to-left sheets with
        // Arabic labels; anything else gives English.
        var arabic = request.Language.StartsWith("ar", StringComparison.OrdinalIgnoreCase);
        // Products is always present; ingredients and recipes come only as a pair, and lots only
        // on request.
        var sheets = new List<ImportSheet> { ImportColumns.Products };
        if (request.IncludeInventorySheets)
            sheets.AddRange([ImportColumns.Ingredients, ImportColumns.Recipes]);
        if (request.IncludeLotsSheet)
            sheets.Add(ImportColumns.Lots);

        using var workbook = new XLWorkbook();
        AddHelp(workbook, sheets, arabic);
        // Lists must exist before the data sheets, because AddDataSheet looks up each drop-down's
        // column in its first row.
        var lists = AddLists(workbook, request, arabic);
        foreach (var sheet in sheets)
            AddDataSheet(workbook, sheet, lists, arabic);
        AddExample(workbook, sheets, arabic);
        // Hidden only after the data sheets point at it. The reader skips hidden sheets as data
        // but still reads the mark from this one.
        lists.Visibility = XLWorksheetVisibility.Hidden;

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    private static string Label(ImportColumn c, bool arabic) => arabic ? c.LabelAr : c.LabelEn;
    private static readonly XLColor RequiredFill = XLColor.FromHtml("#FFE8B3");
    private static readonly XLColor HeaderFill = XLColor.FromHtml("#E8E8E8");
    /// <summary>
    /// One header row plus 1000 body rows, matching the 1000-row limit in ReadSheet.
    /// </summary>
    private const int RowsWithHelp = 1001;

    /// <summary>
    /// Writes the guide lines, then a six-column reference table with one row for every column of
    /// every included sheet.
    /// </summary>
    private static void AddHelp(XLWorkbook wb, IReadOnlyList<ImportSheet> sheets, bool arabic)
    {
        var ws = wb.Worksheets.Add(arabic ? "اقرأني" : "Read me");
        ws.RightToLeft = arabic;
        var row = 1;
        foreach (var line in ImportColumns.HelpSteps(arabic))
            ws.Cell(row++, 1).Value = line;
        ws.Cell(row++, 1).Value = ImportColumns.NotImported(arabic);
        ws.Cell(row++, 1).Value = arabic
            ? "https://docs.example/guide/manage/import/"
            : "https://docs.example/en/guide/manage/import/";
        row++;

        string[] headers = arabic
            ? ["الورقة", "العمود", "مطلوب", "القيم المسموحة", "مثال", "المعنى"]
            : ["Sheet", "Column", "Required", "Allowed values", "Example", "Meaning"];
        for (var i = 0; i < headers.Length; i++)
        {
            ws.Cell(row, i + 1).Value = headers[i];
            ws.Cell(row, i + 1).Style.Font.Bold = true;
            ws.Cell(row, i + 1).Style.Fill.BackgroundColor = HeaderFill;
        }
        row++;

        foreach (var sheet in sheets)
            foreach (var c in sheet.Columns)
            {
                ws.Cell(row, 1).Value = arabic ? sheet.NameAr : sheet.NameEn;
                ws.Cell(row, 2).Value = Label(c, arabic);
                ws.Cell(row, 3).Value = c.Required ? (arabic ? "نعم" : "Yes") : (arabic ? "لا" : "No");
                // Choice labels are joined with the Arabic comma in Arabic mode; a column with no
                // choices gets an empty cell.
                ws.Cell(row, 4).Value = string.Join(arabic ? "، " : ", ",
                    c.Choices.Select(x => arabic ? x.LabelAr : x.LabelEn));
                ws.Cell(row, 5).Value = c.Example;
                ws.Cell(row, 6).Value = arabic ? c.HelpAr : c.HelpEn;
                row++;
            }
        foreach (var (col, w) in new (int, double)[] { (1, 16), (2, 26), (3, 8), (4, 32), (5, 20), (6, 60) })
            ws.Column(col).Width = w;
    }

    /// <summary>
    /// Columns A and B hold the template mark, kind "setup" and version 1, which ReadTemplateMark
    /// checks. Each list then takes one column from D onward, with its name in row 1 and its values
    /// from row 2 down.
    /// </summary>
    private static IXLWorksheet AddLists(XLWorkbook wb, ImportTemplateRequest request, bool arabic)
    {
        var ws = wb.Worksheets.Add(ListsSheet);
        ws.RightToLeft = arabic;
        ws.Cell(1, 1).Value = "kind";
        ws.Cell(1, 2).Value = "setup";
        ws.Cell(2, 1).Value = "version";
        ws.Cell(2, 2).Value = 1;

        var column = 4;

        // Fills the current column and then advances it, so lists land in call order: unit in D,
        // category in E, then one column per choice column.
        void List(string name, IEnumerable<string> values)
        {
            ws.Cell(1, column).Value = name;
            var r = 2;
            foreach (var v in values) ws.Cell(r++, column).Value = v;
            column++;
        }

        List("unit", request.Units);
        List("category", request.Categories);
        // Covers the choice columns of every sheet kind, including kinds left out of this
        // template.
        foreach (var c in ImportColumns.All.SelectMany(s => s.Columns).Where(c => c.Type == ImportColumnType.Choice))
            List(c.Id, c.Choices.Select(x => arabic ? x.LabelAr : x.LabelEn));
        return ws;
    }

    /// <summary>Which drop-down list a header's cells are checked against, or none.</summary>
    private static string? ListFor(ImportColumn column) => column.Id switch
    {
        "product.category" => "category",
        "ingredient.unit" or "recipe.unit" => "unit",
        _ when column.Type == ImportColumnType.Choice => column.Id,
        _ => null
    };

    /// <summary>
    /// Writes a header row with a help comment on each header. It then formats, unlocks and
    /// validates rows 2 to 1001 under each header, and protects the sheet last.
    /// </summary>
    private static void AddDataSheet(XLWorkbook wb, ImportSheet sheet, IXLWorksheet lists, bool arabic)
    {
        var ws = wb.Worksheets.Add(arabic ? sheet.NameAr : sheet.NameEn);
        ws.RightToLeft = arabic;
        for (var i = 0; i < sheet.Columns.Count; i++)
        {
            var c = sheet.Columns[i];
            var cell = ws.Cell(1, i + 1);
            // A required "Name" column is shown as "Name*" with the warmer fill.
            cell.Value = Label(c, arabic) + (c.Required ? "*" : "");
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = c.Required ? RequiredFill : HeaderFill;
            cell.GetComment().AddText(arabic ? c.HelpAr : c.HelpEn);
            ws.Column(i + 1).Width = 22;

            // Locking is the default for every cell; unlocking only opens this range for
            // editing once the sheet is protected, which runs after this loop.
            var body = ws.Range(2, i + 1, RowsWithHelp, i + 1);
            body.Style.Protection.SetLocked(false);
            // "@" is Excel's text format, so typed values such as codes with leading zeros stay
            // text.
            if (c.TextFormat) body.Style.NumberFormat.Format = "@";
            if (c.Type == ImportColumnType.Date) body.Style.DateFormat.Format = "yyyy-mm-dd";

            // A column gets no validation if it has no list, or if its list name is not found in
            // the first row of Lists.
            var list = ListFor(c);
            if (list == null) continue;
            var lastIndex = lists.Row(1).CellsUsed(x => x.GetString() == list).FirstOrDefault();
            if (lastIndex is not { } listHead) continue;
            // The last used row minus one, then plus one in the formula, gives rows 2 to the last
            // value: three units in rows 2 to 4 give $D$2:$D$4. An empty list leaves only its
            // header, so end clamps to 1 and the range is row 2 alone.
            var end = Math.Max(1, lists.Column(listHead.Address.ColumnNumber).LastCellUsed()!.Address.RowNumber - 1);
            var values = listHead.Address.ColumnLetter;
            var dv = body.CreateDataValidation();
            dv.IgnoreBlanks = true;
            // Only choice columns reject values outside the list; unit and category cells show the
            // drop-down but accept other text.
            dv.ShowErrorMessage = c.Type == ImportColumnType.Choice;
            dv.List($"'{ListsSheet}'!${values}$2:${values}${end + 1}", true);
        }
        ws.SheetView.FreezeRows(1);
        // Only the range set above is editable; everything else stays locked.
        ws.Protect().AllowElement(XLSheetProtectionElements.InsertHyperlinks, true);
    }

    /// <summary>
    /// Each sheet gets a bold name, a header row and a row of examples, followed by one blank row.
    /// The first block uses rows 3 to 5 and the next one starts at row 7.
    /// </summary>
    private static void AddExample(XLWorkbook wb, IReadOnlyList<ImportSheet> sheets, bool arabic)
    {
        var ws = wb.Worksheets.Add(arabic ? "مثال" : "Example");
        ws.RightToLeft = arabic;
        ws.Cell(1, 1).Value = arabic
            ? "هذه الورقة للتوضيح فقط، ولا تُقرأ عند الرفع."
            : "For illustration only. This sheet is never read.";
        var row = 3;
        foreach (var sheet in sheets)
        {
            ws.Cell(row++, 1).Value = arabic ? sheet.NameAr : sheet.NameEn;
            ws.Cell(row - 1, 1).Style.Font.Bold = true;
            for (var i = 0; i < sheet.Columns.Count; i++)
            {
                ws.Cell(row, i + 1).Value = Label(sheet.Columns[i], arabic) + (sheet.Columns[i].Required ? "*" : "");
                ws.Cell(row, i + 1).Style.Fill.BackgroundColor = HeaderFill;
                ws.Cell(row + 1, i + 1).SetValue(sheet.Columns[i].Example);
                ws.Column(i + 1).Width = 22;
            }
            row += 3;
        }
    }

    /// <summary>
    /// Any load failure other than a domain rejection or a cancellation becomes the unreadable-file
    /// rejection, so rejections raised by the census pass through unchanged.
    /// </summary>
    public ParsedImportFile Read(Stream content, CancellationToken ct = default)
    {
        XLWorkbook wb;
        try
        {
            // The census and the rewind to position 0 both need seeking, so a forward-only stream
            // is first buffered into memory.
            if (!content.CanSeek)
            {
                var copy = new MemoryStream();
                content.CopyTo(copy);
                content = copy;
            }
            // Counted before ClosedXML unpacks the sheets: a file can be kilobytes on disk and
            // gigabytes once unpacked.
            XlsxPartCensus.Check(content, maxUsedCells, ct);
            content.Position = 0;
            wb = new XLWorkbook(content);
        }
        catch (Exception e) when (e is not DomainException and not OperationCanceledException)
        {
            throw Unreadable();
        }

        using (wb)
        {
            try
            {
                return ReadLoaded(wb, ct);
            }
            // A sheet can declare absurd column or row numbers without holding the cells behind
            // them, so the counter cannot catch it and the library throws out of memory instead.
            // This answers with a rejection, not a crash.
            catch (Exception e) when (e is OutOfMemoryException or InsufficientExecutionStackException)
            {
                throw Unreadable();
            }
        }
    }

    private static DomainException Unreadable() =>
        new("IMPORT_FILE_UNREADABLE", "The file could not be read as an Excel workbook.");

    /// <summary>
    /// Checks the template mark, picks a kind for each visible sheet and concatenates their rows in
    /// workbook order.
    /// </summary>
    private ParsedImportFile ReadLoaded(XLWorkbook wb, CancellationToken ct)
    {
        var (template, version) = ReadTemplateMark(wb);
        // A workbook without any mark is still read; only a mark naming another template is
        // refused.
        if (template is not null && template != "setup")
            throw new DomainException("IMPORT_WRONG_TEMPLATE", $"This is a '{template}' template, not the setup template.")
            {
                Details = new { template }
            };

        var rows = new List<ParsedImportRow>();
        var seen = new HashSet<string>();
        var usedCells = 0;

        // The workbook's visible, non-reserved sheets that hold anything. A single one whose
        // name is not known is matched by its headers in relaxed mode.
        var real = wb.Worksheets
            .Where(ws => ws.Visibility == XLWorksheetVisibility.Visible && !IsReserved(ws) && ws.CellsUsed().Any())
            .ToList();
        // Relaxed header matching applies only when exactly one sheet has content and its name
        // matches no sheet kind.
        var relaxed = real.Count == 1 && ByName(real[0]) is null;
        foreach (var ws in wb.Worksheets)
        {
            ct.ThrowIfCancellationRequested();
            // Hidden sheets are never data, which also skips the hidden Lists sheet of a generated
            // template.
            if (ws.Visibility != XLWorksheetVisibility.Visible) continue;
            var sheet = SheetOf(ws, relaxed);
            if (sheet is null) continue;
            // Two sheets that resolve to the same kind, whether by name or by headers, are refused
            // instead of being merged.
            if (!seen.Add(sheet.Key))
                throw new DomainException("IMPORT_SHEET_REPEATED", "The workbook has two sheets of the same kind.")
                {
                    Details = new { sheet = sheet.Key }
                };
            // usedCells is passed by ref so the budget covers all sheets together, not each sheet
            // alone.
            rows.AddRange(ReadSheet(ws, sheet, ref usedCells, ct));
        }

        if (seen.Count == 0)
            throw new DomainException("IMPORT_WRONG_TEMPLATE", "The workbook has no sheet the import reads.");
        return new ParsedImportFile(rows, template, version);
    }

    /// <summary>
    /// Returns (null, null) unless Lists exists with "kind" in A1. The version is null when B2 is
    /// not an integer under the invariant culture.
    /// </summary>
    private static (string? Kind, int? Version) ReadTemplateMark(XLWorkbook wb)
    {
        if (!wb.TryGetWorksheet(ListsSheet, out var lists) ||
            CellText(lists.Cell(1, 1)).Text != "kind")
            return (null, null);
        var kind = CellText(lists.Cell(1, 2)).Text;
        var version = int.TryParse(CellText(lists.Cell(2, 2)).Text, NumberStyles.Integer, CultureInfo.InvariantCulture,
            out var v)
            ? v
            : (int?)null;
        return (kind, version);
    }

    /// <summary>
    /// Covers both languages' names of the help and example sheets, so neither is read even while
    /// visible.
    /// </summary>
    private static bool IsReserved(IXLWorksheet ws) =>
        ws.Name == ListsSheet || ws.Name is "مثال" or "Example" or "اقرأني" or "Read me";

    private static ImportSheet? ByName(IXLWorksheet ws) =>
        ImportColumns.All.FirstOrDefault(s => s.NameAr == ws.Name || s.NameEn == ws.Name);

    /// <summary>The sheet kind a worksheet holds, by its name or else by its headers.</summary>
    private static ImportSheet? SheetOf(IXLWorksheet ws, bool relaxed)
    {
        if (IsReserved(ws)) return null;
        // A known sheet name wins; only otherwise are the first-row headers matched, leniently
        // when relaxed is set.
        return ByName(ws) ?? ImportHeaderMap.Choose(Headers(ws), relaxed);
    }

    /// <summary>
    /// Header text is indexed by zero-based column and gaps are padded: headers in A and C give
    /// ["Name", "", "Price"].
    /// </summary>
    private static List<string> Headers(IXLWorksheet ws)
    {
        var headers = new List<string>();
        foreach (var c in ws.Row(1).CellsUsed())
        {
            var column = c.Address.ColumnNumber - 1;
            while (headers.Count <= column) headers.Add(string.Empty);
            headers[column] = CellText(c).Text ?? string.Empty;
        }
        return headers;
    }

    /// <summary>
    /// Groups the used cells of mapped columns, below the header, by row. It emits one row per
    /// non-empty sheet row and keeps the sheet's own row number for reporting.
    /// </summary>
    private List<ParsedImportRow> ReadSheet(IXLWorksheet ws, ImportSheet sheet, ref int usedCells, CancellationToken ct)
    {
        var headers = Headers(ws);
        ImportHeaderMap.EnsureNoStrayLotColumns(sheet, headers);
        var map = ImportHeaderMap.Map(sheet, headers);
        var byReference = ImportHeaderMap.NamesByReference(sheet, headers, map);

        // Bucketed by row in one pass, so the walk is the used cells, not the row span.
        var byRow = new SortedDictionary<int, List<IXLCell>>();
        foreach (var c in ws.CellsUsed())
        {
            ct.ThrowIfCancellationRequested();
            // Every used cell counts before filtering, including headers and cells in unmapped
            // columns; each merged range later adds one more.
            if (++usedCells > maxUsedCells)
                throw new DomainException("IMPORT_WORKBOOK_TOO_BIG", "The workbook is too large once unpacked.");
            if (c.Address.RowNumber == 1 || !map.ContainsKey(c.Address.ColumnNumber - 1)) continue;
            if (!byRow.TryGetValue(c.Address.RowNumber, out var cells)) byRow[c.Address.RowNumber] = cells = [];
            cells.Add(c);
        }

        var merged = ws.MergedRanges
            .Select(r => (r.FirstRow().RowNumber(), r.LastRow().RowNumber()))
            .ToList();
        usedCells += merged.Count;
        if (usedCells > maxUsedCells)
            throw new DomainException("IMPORT_WORKBOOK_TOO_BIG", "The workbook is too large once unpacked.");
        var outRows = new List<ParsedImportRow>();
        foreach (var (rowNumber, cells) in byRow)
        {
            ct.ThrowIfCancellationRequested();
            // Every mapped id starts as null, so ids with no cell in this row still appear in its
            // values.
            var values = map.Values.ToDictionary(id => id, _ => (string?)null);
            var early = new List<ImportProblem>();
            foreach (var c in cells)
            {
                var id = map[c.Address.ColumnNumber - 1];
                var (text, formula) = CellText(c);
                // The last cell at an id wins.
                values[id] = text;
                // The flag is set for a formula cell with no cached value and for any error value.
                // The row then carries a problem for that id instead of failing.
                if (formula) early.Add(new ImportProblem(id, "IMPORT_FORMULA_NO_VALUE", null, false));
            }

            // Rows whose mapped cells are all blank or whitespace and that raised no problem are
            // dropped, so they do not count toward the row limit.
            if (values.Values.All(v => v is null) && early.Count == 0) continue;
            // A row that any merged range touches, even one outside the mapped columns, gets a
            // merged-cell problem under the first mapped id.
            if (merged.Any(m => rowNumber >= m.Item1 && rowNumber <= m.Item2))
                early.Add(new ImportProblem(map.Values.First(), "IMPORT_MERGED_CELLS", null, false));

            outRows.Add(new ParsedImportRow(sheet.Key, rowNumber, values, early, byReference));
            // The check runs after adding a row, so the 1001st kept row throws and at most 1000
            // rows are returned.
            if (outRows.Count > 1000)
                throw new DomainException("IMPORT_TOO_MANY_ROWS", "At most 1000 rows per sheet.")
                {
                    Details = new { max = 1000 }
                };
        }
        return outRows;
    }

    /// <summary>
    /// Text as the user sees it, not as the XML stores it.
    /// A formula's own text is never returned: the user did not type it and is not shown it.
    /// </summary>
    private static (string? Text, bool IsError) CellText(IXLCell cell)
    {
        // A formula cell uses its cached result.
        var v = cell.HasFormula ? cell.CachedValue : cell.Value;
        if (v.IsBlank) return (null, cell.HasFormula);
        // Numbers keep up to twelve decimals without trailing zeros, so 12.50 becomes "12.5" and
        // 3.0 becomes "3". Dates become yyyy-MM-dd, times such as "01:30:00" use the constant
        // format, and booleans become "1" or "0".
        string? text = v.Type switch
        {
            XLDataType.Number => v.GetNumber().ToString("0.############", CultureInfo.InvariantCulture),
            XLDataType.Text => ImportCells.TrimCell(v.GetText()),
            XLDataType.DateTime => v.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            XLDataType.TimeSpan => v.GetTimeSpan().ToString("c", CultureInfo.InvariantCulture),
            XLDataType.Boolean => v.GetBoolean() ? "1" : "0",
            _ => null
        };
        // A whitespace-only result becomes null. The flag reports the value's error state; for a
        // blank value it is set only on formula cells.
        return (string.IsNullOrWhiteSpace(text) ? null : text, v.IsError);
    }
}
