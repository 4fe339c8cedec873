/*
 * Turns an item card into CSV bytes: an opening-balance row, one row per movement line, then a
 * closing-balance row. Fixed label tables map posting keys to document names, line descriptions
 * and waste reasons. Build fills each row through the Document and Description helpers, which read
 * those tables, and hands CsvExport the header that matches the column layout. Numbers go through
 * Num so that trailing zeros are dropped, and dates are written day first.
 */
using System.Globalization;
using Alnerio.Application.Common.Export;
using Alnerio.Application.Export;
using Alnerio.Domain.POS.Services;

namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// The exported-file vocabularies of the item card, gathered in one place. A
/// mapping that falls back to the raw key makes a new posting type visible in the
/// file rather than hiding it.
/// </summary>
public static class ItemCardCsvLabels
{
    /// <summary>
    /// Looked up by the line's DocumentKind. Kinds that share a label, such as the two transfer
    /// directions, are told apart by the description instead.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Documents = new Dictionary<string, string>
    {
        ["Sale"] = "فاتورة",
        ["SaleReversal"] = "فاتورة",
        ["PurchaseOrder"] = "أمر شراء",
        ["PurchaseInvoice"] = "فاتورة مشتريات",
        ["SupplierReturn"] = "مرتجع لمورد",
        ["Receipt"] = "إذن إضافة",
        ["OpeningStock"] = "رصيد افتتاحي",
        ["TransferOut"] = "تحويل",
        ["TransferIn"] = "تحويل",
        ["StockCount"] = "جرد",
        ["CustomerReturn"] = "مرتجع",
        ["Rma"] = "صيانة",
        ["Reconciliation"] = "تسوية",
        ["Waste"] = "تالف",
        ["Destruction"] = "إعدام",
        ["DailyReset"] = "تصفير يومي",
        ["Adjustment"] = "تسوية يدوية",
        ["Other"] = "حركة"
    };

    /// <summary>The description of a line that has none of its own.</summary>
    public static readonly IReadOnlyDictionary<string, string> Descriptions = new Dictionary<string, string>
    {
        ["Sale"] = "بيع",
        ["SaleReversal"] = "مرتجع بيع",
        // A bill line cannot be told apart from a receiving one here; the document
        // — PurchaseOrder / PurchaseInvoice / Receipt — says which.
        ["PurchaseOrder"] = "استلام",
        ["PurchaseInvoice"] = "استلام",
        ["Receipt"] = "استلام",
        ["StockCount"] = "تسوية جرد",
        ["CustomerReturn"] = "مرتجع من عميل",
        ["Rma"] = "إرجاع من الصيانة",
        ["Reconciliation"] = "تسوية رصيد",
        ["SupplierReturn"] = "مرتجع لمورد"
    };

    /// <summary>
    /// Keyed by reason code. Reason also looks up free-text reasons here, so a recorded reason that
    /// equals a code is shown with its label.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> WasteReasons = new Dictionary<string, string>
    {
        ["Expired"] = "منتهي الصلاحية",
        ["Damaged"] = "تالف",
        ["Shrinkage"] = "عجز",
        ["Spoilage"] = "فساد",
        ["PrepWaste"] = "تالف تحضير",
        ["Other"] = "أخرى"
    };

    public const string Header =
        "التاريخ,المستند,البيان,وارد,منصرف,الرصيد,تكلفة الوحدة,المستخدم,الفرع,التشغيلة,الصلاحية";

    /// <summary>
    /// Has the same columns as Header, with a store column inserted after the branch. The row
    /// helper must produce the matching number of cells.
    /// </summary>
    public const string HeaderWithStore =
        "التاريخ,المستند,البيان,وارد,منصرف,الرصيد,تكلفة الوحدة,المستخدم,الفرع,المخزن,التشغيلة,الصلاحية";

    public const string OpeningRow = "رصيد أول المدة";
    public const string ClosingRow = "رصيد آخر المدة";
    /// <summary>
    /// Placeholder for a missing document number or counterpart branch.
    /// </summary>
    public const string Missing = "—";
}

/// <summary>
/// Writes the item card to a CSV in the operator's reading order, with the opening
/// and closing rows of the statement.
/// </summary>
public static class ItemCardCsv
{
    public static byte[] Build(ItemCardDto card, TimeZoneInfo zone, bool withStore = false)
    {
        // Every call passes all twelve cells. With the store column off, the store cell is
        // dropped, leaving eleven cells to match Header.
        string Row(string date, string document, string description, string quantityIn,
            string quantityOut, string balance, string unitCost, string user, string branch,
            string store, string batch, string expiry)
        {
            if (!withStore)
            {
                return RowOf(date, document, description, quantityIn, quantityOut, balance,
                    unitCost, user, branch, batch, expiry);
            }

            return RowOf(date, document, description, quantityIn, quantityOut, balance,
                unitCost, user, branch, store, batch, expiry);
        }

        var rows = new List<string>();

        // The opening row is dated to the card's first day. It carries only the opening balance
        // and the card-level branch and store names.
        rows.Add(Row(Day(card.From), ItemCardCsvLabels.OpeningRow, string.Empty, string.Empty, string.Empty,
            Num(card.Opening), string.Empty, string.Empty, card.BranchName ?? string.Empty,
            card.StoreName ?? string.Empty, string.Empty, string.Empty));

        foreach (var line in card.Lines.Items)
        {
            // OccurredAt is converted to the business time zone before it is formatted, so the
            // shown day and time are the operator's local ones.
            var date = BusinessDay.ToLocal(line.OccurredAt, zone).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

            // The balance is always written, even when it is zero. The unit cost cell is blank
            // when the cost is null.
            rows.Add(Row(
                date,
                Document(line),
                Description(line, card, withStore),
                // Empty cells are empty, not zero.
                line.QuantityIn == 0m ? string.Empty : Num(line.QuantityIn),
                line.QuantityOut == 0m ? string.Empty : Num(line.QuantityOut),
                Num(line.Balance),
                line.UnitCost is { } cost ? Num(cost) : string.Empty,
                line.UserName ?? string.Empty,
                line.BranchName,
                line.StoreName,
                line.BatchNumber ?? string.Empty,
                line.ExpiryDate is { } expiry ? expiry.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : string.Empty));
        }

        // The closing row mirrors the opening row, dated to the card's last day and carrying the
        // closing balance.
        rows.Add(Row(Day(card.To), ItemCardCsvLabels.ClosingRow, string.Empty, string.Empty, string.Empty,
            Num(card.Closing), string.Empty, string.Empty, card.BranchName ?? string.Empty,
            card.StoreName ?? string.Empty, string.Empty, string.Empty));

        return CsvExport.Build(withStore ? ItemCardCsvLabels.HeaderWithStore : ItemCardCsvLabels.Header, rows);
    }

    /// <summary>
    /// Dividing a decimal by 1 written with 28 fractional zeros is a known way to strip its
    /// trailing zeros: 12.500m becomes 12.5m before ExportFormat.Num formats it.
    /// </summary>
    private static string Num(decimal value) => ExportFormat.Num(value / 1.0000000000000000000000000000m);

    private static string Day(DateOnly date) => date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    private static string RowOf(params string[] cells) => string.Join(',', cells.Select(CsvExport.Escape));

    private static string Document(ItemCardLineDto line)
    {
        // An unknown kind keeps its raw key as the name.
        var named = ItemCardCsvLabels.Documents.TryGetValue(line.DocumentKind, out var label) ? label : line.DocumentKind;

        // Numbered kinds show the label and the document number, or the dash when there is no
        // number. Transfers try the other branch's name before using the dash. Waste and
        // destruction append the reason label, and TrimEnd removes the trailing space left when
        // the reason code is blank.
        return line.DocumentKind switch
        {
            "Sale" or "SaleReversal" or "PurchaseOrder" or "PurchaseInvoice" or "SupplierReturn"
                or "CustomerReturn" or "Receipt" or "StockCount" or "Rma"
                => $"{named} {line.DocumentNumber ?? ItemCardCsvLabels.Missing}",
            "TransferIn" or "TransferOut"
                => $"{named} {line.DocumentNumber ?? line.CounterpartBranchName ?? ItemCardCsvLabels.Missing}",
            "Destruction" or "Waste"
                => $"{named} {Reason(line.ReasonCode)}".TrimEnd(),
            _ => named
        };
    }

    private static string Description(ItemCardLineDto line, ItemCardDto card, bool withStore)
    {
        // Without a counterpart branch, the dash takes its place, so a counterpart store can still
        // follow it.
        var counterpart = line.CounterpartBranchName ?? ItemCardCsvLabels.Missing;

        // The counterpart store is added only in the store layout, giving "branch / store".
        if (withStore && !string.IsNullOrEmpty(line.CounterpartStoreName))
        {
            counterpart = $"{counterpart} / {line.CounterpartStoreName}";
        }

        // The description falls back on the recorded reason, then on the reason
        // code — in that order.
        var description = line.DocumentKind switch
        {
            "TransferOut" => $"تحويل إلى {counterpart}",
            "TransferIn" => $"تحويل من {counterpart}",
            "Waste" or "Destruction" or "Adjustment"
                => Reason(line.Reason) is { Length: > 0 } recorded ? recorded : Reason(line.ReasonCode),
            _ => ItemCardCsvLabels.Descriptions.TryGetValue(line.DocumentKind, out var label)
                ? label
                : string.Empty
        };

        // A line entered in another unit carries the conversion to the item's base
        // unit, so a reader re-derives the base quantity.
        if (!line.EnteredInOtherUnit || string.IsNullOrEmpty(line.EnteredUnitNameAr))
        {
            // Lines entered in the base unit, or lines without an Arabic unit name, keep only the
            // description.
            return description;
        }

        // Adding both sides picks up whichever side the line moved on, e.g. 2 boxes of 12 going
        // out gives 0 + 24 = 24.
        var baseQuantity = line.QuantityIn + line.QuantityOut;
        var conversion = string.Create(CultureInfo.InvariantCulture,
            $"{Num(line.EnteredQuantity)} {line.EnteredUnitNameAr} = {Num(baseQuantity)} {card.Item.BaseUnitNameAr}");

        // With no description, the conversion stands alone. Otherwise it follows the description
        // after a dash.
        return description.Length == 0 ? conversion : $"{description} — {conversion}";
    }

    /// <summary>The Arabic reason, falling back on the given code or text.</summary>
    private static string Reason(string? codeOrText)
    {
        // Null, empty or whitespace input gives an empty string. This lets Description fall back
        // from the recorded reason to the code, and lets Document trim the dangling space.
        if (string.IsNullOrWhiteSpace(codeOrText))
        {
            return string.Empty;
        }

        // An unknown code, or free text, is returned unchanged.
        return ItemCardCsvLabels.WasteReasons.TryGetValue(codeOrText, out var label) ? label : codeOrText;
    }
}
