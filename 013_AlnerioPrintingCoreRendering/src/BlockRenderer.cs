using System.Globalization;
using System.Text.Json;
using Alnerio.Printing.Core.Models;
using Microsoft.Extensions.Logging;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace Alnerio.Printing.Core.Rendering;

/// <summary>
/// Stateless helper. Every block is drawn from its config and the ticket data alone, and unknown or
/// malformed config values fall back to built-in defaults instead of failing.
/// </summary>
public static class BlockRenderer
{
    /// <summary>The label of the balance-due row, shared by the totals and payments blocks.</summary>
    public const string BalanceDueLabel = "المبلغ المتبقي";

    /// <summary>Below this printable content width the item table switches to its narrow column weights and short quantity header — see <see cref="ItemColumnWeights"/>.</summary>
    private const float NarrowContentWidth = 160f;

    /// <summary>Height of a one-line cell, as a multiple of its font size.</summary>
    private const float OneLineBox = 1.75f;

    /// <summary>Side of a QR code when the block config does not carry one (points).</summary>
    private const float DefaultQrSize = 100f;

    /// <summary>Upper bound on the height of an image or code block (points).</summary>
    private const float MaxImageHeight = 600f;

    /// <summary>
    /// Renders a single template block into a QuestPDF container.
    /// <paramref name="scale"/> is the printer-size factor applied to the template's font sizes.
    /// </summary>
    public static void Render(IContainer container, TemplateBlock block, TicketPrintData data, float scale = 1f, float contentWidth = 0f,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        var globalScale = scale;
        // Per-block text scale, applied on top of the printer scale.
        var textScale = block.TextScale ?? 1f;

        // Sizes multiply: for example, a 10pt block at printer scale 1.2 and text scale 0.9 prints
        // at 10 × 1.2 × 0.9 = 10.8pt. With no FontSize the base is 9pt.
        var fontSize = (block.FontSize ?? 9f) * globalScale * textScale;
        var isBold = block.FontWeight == "bold" || (block.Bold ?? false);

        // Every block gets a 2pt bottom margin unless it sets its own. The top margin defaults to
        // zero.
        container.PaddingTop(block.MarginTop ?? 0).PaddingBottom(block.MarginBottom ?? 2).Element(inner =>
        {
            // An unrecognised block type draws nothing, but its margins are still applied.
            switch (block.Type)
            {
                case "header":
                    RenderHeader(inner, block.Config, data, fontSize, isBold, contentWidth, block.Alignment);
                    break;
                case "ticket_info":
                    RenderTicketInfo(inner, block.Config, data, fontSize, isBold);
                    break;
                case "items_table":
                    // The items table reads its own font-size keys, so it gets the combined scale
                    // rather than a finished size. The block's font size is passed unscaled as the
                    // default for those keys.
                    RenderItemsTable(inner, block.Config, data, globalScale * textScale, isBold, block.FontSize, contentWidth);
                    break;
                case "totals":
                    RenderTotals(inner, block.Config, data, fontSize, isBold);
                    break;
                case "payments":
                    RenderPayments(inner, block.Config, data, fontSize, isBold);
                    break;
                case "text":
                    RenderText(inner, block, data, fontSize, isBold);
                    break;
                case "divider":
                    RenderDivider(inner, block.Config);
                    break;
                case "spacer":
                    RenderSpacer(inner, block.Config);
                    break;
                case "qr_code":
                    RenderQrCode(inner, block, data, contentWidth, logger);
                    break;
                case "barcode":
                    RenderBarcode(inner, block, data, contentWidth, logger);
                    break;
                case "logo":
                    RenderLogo(inner, block, data, contentWidth, logger);
                    break;
            }
        });
    }

    // ============ Block Implementations ============

    private static IContainer Align(IContainer container, string? alignment) => alignment switch
    {
        "left" => container.AlignLeft(),
        "right" => container.AlignRight(),
        _ => container.AlignCenter()
    };

    /// <summary>
    /// The tax-identifier line, with the value isolated between LRI (U+2066) and PDI (U+2069)
    /// directional isolates so the left-to-right value keeps its order beside the Arabic label.
    /// </summary>
    public static string TaxIdLine(string taxId) => $"الرقم الضريبي: \u2066{taxId}\u2069";

    /// <summary>
    /// One batch row for a consumable movement: its number, plus the expiry date when the batch
    /// has one. A batch without an expiry prints the number alone.
    /// </summary>
    public static string BatchLine(TicketItemBatchData batch) =>
        batch.ExpiryDate is { } expiry
            ? $"دفعة: {batch.BatchNumber} · انتهاء: {expiry.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}"
            : $"دفعة: {batch.BatchNumber}";

    /// <summary>
    /// The balance-due amount a receipt prints as its amount-due row, or null when the receipt
    /// owes nothing to the customer. A paid-in-full ticket, a voided one, a kitchen output and an
    /// order slip all leave the balance row off, and so do returns, refunds and voided issuances.
    /// </summary>
    public static decimal? BalanceDue(TicketPrintData data)
    {
        // Anything at or below half a cent counts as settled, so a rounding leftover such as 0.004
        // prints no balance row. Any voided, kitchen or order-slip ticket, or a return, refund or
        // voided issuance, suppresses the row whatever the balance.
        if (data.RemainingBalance <= 0.005m || data.IsVoided || data.IsKitchen || data.IsOrderSlip ||
            data.Issuance?.Kind is "Return" or "Refund" or "Voided")
            return null;
        return data.RemainingBalance;
    }

    /// <summary>The discount marker printed under an item line.</summary>
    public static string LineDiscountText(decimal discount) => $"خصم -{FormatMoney(discount)}";

    /// <summary>An optionally-bold text span, returning the span so the call sits on a single line.</summary>
    private static TextSpanDescriptor Bold(TextSpanDescriptor span, bool bold)
    {
        // Bold applies to the span in place, and the span is returned only so the call can sit on
        // a single line.
        if (bold) span.Bold();
        return span;
    }

    // ============ Header Block ============
    private static void RenderHeader(IContainer container, JsonElement? config, TicketPrintData data, float fontSize, bool isBold, float contentWidth, string? alignment)
    {
        container.Column(col =>
        {
            // The header logo uses the same decode as the logo block. When neither the config's
            // imageData nor LogoUrl yields bytes, the logo row is left out and the rest of the
            // header still prints.
            if (GetBool(config, "showLogo", false))
            {
                // imageData (inline Base64) is the only image QuestPDF can draw offline;
                // it falls back to the legacy LogoUrl data-URI from older saved configs.
                var logoBytes = DecodeImageData(GetString(config, "imageData", "")) ?? DecodeImageData(data.LogoUrl);
                if (logoBytes != null)
                {
                    // Header logo sizes use the same fit rules as the logo block: 120 × 60 by
                    // default, width capped to the paper and height to MaxImageHeight.
                    var logoWidth = FitCodeSize(GetFloat(config, "logoWidth", 120f), 120f, contentWidth);
                    var logoHeight = FitHeight(GetFloat(config, "logoHeight", 60f), 60f);
                    Align(col.Item(), alignment)
                        .Width(logoWidth)
                        .Height(logoHeight)
                        .Image(logoBytes);
                }
            }

            if (GetBool(config, "showBusinessName", true) && !string.IsNullOrEmpty(data.BusinessName))
            {
                // A configured businessNameFontSize is used as written, without the printer scale.
                // Only the default, 3pt above the scaled block size, follows the scale.
                var bnSize = GetFloat(config, "businessNameFontSize", fontSize + 3);
                Align(col.Item(), alignment)
                    .Text(data.BusinessName)
                    .FontSize(bnSize)
                    .Bold();
            }

            if (GetBool(config, "showBranchName", false) && !string.IsNullOrEmpty(data.BranchName))
            {
                Bold(Align(col.Item(), alignment)
                    .Text(data.BranchName)
                    .FontSize(fontSize)
                    .FontColor(PrintSafeColors.Muted), isBold);
            }

            if (GetBool(config, "showAddress", false) && !string.IsNullOrEmpty(data.BranchAddress))
            {
                Bold(Align(col.Item(), alignment)
                    .Text(data.BranchAddress)
                    .FontSize(fontSize - 1)
                    .FontColor(PrintSafeColors.Muted), isBold);
            }

            if (GetBool(config, "showPhone", false) && !string.IsNullOrEmpty(data.BranchPhone))
            {
                Bold(Align(col.Item(), alignment)
                    .Text(data.BranchPhone)
                    .FontSize(fontSize - 1)
                    .FontColor(PrintSafeColors.Muted), isBold);
            }

            if (GetBool(config, "showTaxId", false) && !string.IsNullOrEmpty(data.TaxId))
            {
                Bold(Align(col.Item(), alignment)
                    .Text(TaxIdLine(data.TaxId))
                    .FontSize(fontSize - 1)
                    .FontColor(PrintSafeColors.Muted), isBold);
            }
        });
    }

    // ============ Ticket Info Block ============
    private static void RenderTicketInfo(IContainer container, JsonElement? config, TicketPrintData data, float fontSize, bool isBold)
    {
        container.Column(col =>
        {
            if (GetBool(config, "showTicketNumber", true))
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem().Text($"فاتورة رقم: #{data.TicketRef}")
                        .FontSize(fontSize)
                        .Bold();
                });
            }

            if (GetBool(config, "showDateTime", true))
            {
                var dateStr = FormatDate(data.CreatedAt);
                col.Item().Row(row =>
                {
                    Bold(row.RelativeItem().Text(dateStr)
                        .FontSize(fontSize - 1)
                        .FontColor(PrintSafeColors.Muted), isBold);
                });
            }

            if (GetBool(config, "showCashier", false) && !string.IsNullOrEmpty(data.CashierName))
            {
                col.Item().Row(row =>
                {
                    Bold(row.RelativeItem().Text($"الكاشير: {data.CashierName}")
                        .FontSize(fontSize - 1), isBold);
                });
            }

            if (GetBool(config, "showEntityName", false))
            {
                // Only the first entity link is printed, and tickets with several links show just
                // that one.
                var firstEntity = data.EntityLinks?.FirstOrDefault();
                if (firstEntity != null)
                {
                    col.Item().Row(row =>
                    {
                        Bold(row.RelativeItem().Text($"{firstEntity.EntityTypeName}: {firstEntity.EntityName}")
                            .FontSize(fontSize - 1), isBold);
                    });
                }
            }

            if (GetBool(config, "showDepartment", false))
            {
                // The Arabic name wins whenever it is not null. An empty Arabic name therefore
                // hides the row rather than falling back to the English one.
                var department = data.DepartmentNameAr ?? data.DepartmentNameEn;
                if (!string.IsNullOrEmpty(department))
                {
                    col.Item().Row(row =>
                    {
                        Bold(row.RelativeItem().Text($"القسم: {department}")
                            .FontSize(fontSize - 1), isBold);
                    });
                }
            }

            if (GetBool(config, "showCustomer", false) && !string.IsNullOrEmpty(data.CustomerName))
            {
                col.Item().Row(row =>
                {
                    Bold(row.RelativeItem().Text($"العميل: {data.CustomerName}")
                        .FontSize(fontSize - 1), isBold);
                });
            }

            if (GetBool(config, "showDeliveryAddress", false) && !string.IsNullOrEmpty(data.DeliveryAddress))
            {
                col.Item().Row(row =>
                {
                    Bold(row.RelativeItem().Text($"العنوان: {data.DeliveryAddress}")
                        .FontSize(fontSize - 1), isBold);
                });
            }
        });
    }

    // ============ Items Table Block ============
    private static void RenderItemsTable(IContainer container, JsonElement? config, TicketPrintData data,
        float scale, bool isBold, float? blockFontSize, float contentWidth)
    {
        // A ticket with no lines prints nothing for this block, not even the column header.
        if (data.OrderLines.Count == 0) return;

        var columns = ItemColumns.Read(config);
        var itemFontSize = GetFloat(config, "itemFontSize", blockFontSize ?? 9) * scale;
        var headerFontSize = GetFloat(config, "headerFontSize", (blockFontSize ?? 9) - 1) * scale;
        var modifierFontSize = GetFloat(config, "modifierFontSize", (blockFontSize ?? 9) - 2) * scale;
        var showModifiers = GetBool(config, "showModifiers", true);
        // The plural "showHeaders" key wins when present. The singular "showHeader" is read only
        // as its fallback, and the header shows when neither is set.
        var showHeader = GetBool(config, "showHeaders", GetBool(config, "showHeader", true));
        var showBatch = GetBool(config, "showBatch", true);

        // A zero content width means the paper width is unknown, and an unknown width never counts
        // as narrow.
        var narrow = contentWidth > 0 && contentWidth < NarrowContentWidth;

        // Weights, not fractions of the content width: QuestPDF shares the row between its
        // defined children by relative size, so a column left off is simply absent and its
        // space flows to the columns that stayed.
        var (wName, wQty, wPrice, wTotal) =
            ItemColumnWeights(narrow, data.OrderLines.Any(i => QuantityFormat.Symbols.ContainsKey(i.UnitCode ?? string.Empty)));

        // A label missing from the config falls back to the built-in one.
        var colProduct = GetString(config, "colProductLabel", "الصنف");
        var colQty = GetString(config, "colQtyLabel", narrow ? "عدد" : "الكمية");
        var colPrice = GetString(config, "colPriceLabel", "السعر");
        var colTotal = GetString(config, "colTotalLabel", "الإجمالي");

        container.Column(col =>
        {
            if (showHeader)
            {
                col.Item().Row(row =>
                {
                    if (columns.Name) OneLineCell(row.RelativeItem(wName), colProduct, headerFontSize, bold: true);
                    if (columns.Quantity) OneLineCell(row.RelativeItem(wQty), colQty, headerFontSize, bold: true, alignment: "center");
                    if (columns.UnitPrice) OneLineCell(row.RelativeItem(wPrice), colPrice, headerFontSize, bold: true, alignment: "left");
                    if (columns.TotalPrice) OneLineCell(row.RelativeItem(wTotal), colTotal, headerFontSize, bold: true, alignment: "left");
                });
                col.Item().PaddingVertical(2).LineHorizontal(0.7143596f).LineColor(PrintSafeColors.MutedLine);
            }

            foreach (var item in data.OrderLines)
            {
                // With every column switched off, the product row is skipped, but notes, batches,
                // modifiers and discounts below still print.
                if (columns.Name || columns.Quantity || columns.AnyPrice)
                {
                    col.Item().PaddingVertical(1).Row(row =>
                    {
                        if (columns.Name)
                        {
                            // The name, not the row, is the cell that expands, so long wording wraps.
                            Bold(row.RelativeItem(wName).Text(item.ProductNameAr).FontSize(itemFontSize), isBold);
                        }
                        if (columns.Quantity) QuantityCell(row.RelativeItem(wQty), item, itemFontSize, isBold);
                        if (columns.UnitPrice) OneLineCell(row.RelativeItem(wPrice), FormatMoney(item.UnitPrice), itemFontSize, isBold, alignment: "left");
                        if (columns.TotalPrice) OneLineCell(row.RelativeItem(wTotal), FormatMoney(item.TotalPrice), itemFontSize, bold: true, alignment: "left");
                    });
                }

                var noteLine = QuantityFormat.NoteLine(item.Notes, item.TimedMinutes, item.IsVoided);
                if (noteLine != null)
                {
                    col.Item().PaddingRight(12).Text(text =>
                    {
                        text.Span($"» {noteLine}").FontSize(itemFontSize).Bold();
                    });
                }

                // After its own product line and any notes, above the modifiers — each batch row
                // is indented like a modifier.
                if (showBatch)
                {
                    // Batches with a blank number are skipped rather than printed as an empty
                    // "دفعة:" line.
                    foreach (var batch in item.Batches.Where(b => !string.IsNullOrWhiteSpace(b.BatchNumber)))
                    {
                        col.Item().PaddingRight(12)
                            .Text(text => text.Span("  " + BatchLine(batch)).FontSize(modifierFontSize).FontColor(PrintSafeColors.Muted));
                    }
                }

                if (showModifiers)
                {
                    foreach (var c in item.RecipeCustomizations)
                    {
                        col.Item().PaddingRight(12).Text(text =>
                        {
                            if (c.Action == RecipeCustomizationAction.Removed)
                            {
                                text.Span($"  - {c.OriginalNameAr}").FontSize(modifierFontSize).FontColor(PrintSafeColors.Removed);
                            }
                            else
                            {
                                text.Span($"  → {c.OriginalNameAr} → {c.SubstituteNameAr}").FontSize(modifierFontSize).FontColor(PrintSafeColors.Substituted);
                            }

                            // Price adjustments are printed only while at least one price column
                            // is shown, so a price-free receipt leaves amounts off entirely.
                            if (c.PriceAdjustment != 0 && columns.AnyPrice)
                            {
                                text.Span($"  {FormatMoney(c.PriceAdjustment)}").FontSize(modifierFontSize).FontColor(PrintSafeColors.Muted);
                            }
                        });
                    }

                    foreach (var mod in item.Modifiers)
                    {
                        col.Item().PaddingRight(12).Text(text =>
                        {
                            text.Span("  + ").FontSize(modifierFontSize).FontColor(PrintSafeColors.Muted);
                            text.Span(mod.NameAr).FontSize(modifierFontSize).FontColor(PrintSafeColors.Muted);
                            if (mod.PriceAdjustment != 0 && columns.AnyPrice)
                                text.Span($"  {FormatMoney(mod.PriceAdjustment)}").FontSize(modifierFontSize).FontColor(PrintSafeColors.Muted);
                        });
                    }
                }

                // The discount marker follows the same rule: it prints only with a price column
                // shown and only for a positive discount.
                if (columns.AnyPrice && item.LineDiscount > 0)
                {
                    col.Item().PaddingRight(12).Text(text =>
                    {
                        text.Span($"  {LineDiscountText(item.LineDiscount)}").FontSize(modifierFontSize).Bold();
                    });
                }
            }
        });
    }

    /// <summary>
    /// The column weights for the items table — one QuestPDF row, the columns sharing it by their
    /// relative weight. A narrow printer gives the quantity, price and total columns more room
    /// at the expense of the name column, and a receipt with a quantity carrying a unit symbol
    /// widens the quantity column the same way.
    /// </summary>
    public static (float Name, float Quantity, float Price, float Total) ItemColumnWeights(bool narrow, bool anyMeasured)
    {
        // Narrow weights sum to 10 in both cases. Without unit symbols, the name takes 4/10 of the
        // row and the quantity 1.4/10.
        if (narrow) return anyMeasured ? (3.4f, 2.0f, 2.2f, 2.4f) : (4f, 1.4f, 2.2f, 2.4f);
        // Wide weights also sum to 10. With no unit symbols the name gets half the row (5/10) and
        // the quantity a tenth.
        return anyMeasured ? (4.2f, 1.8f, 2f, 2f) : (5f, 1f, 2f, 2f);
    }

    /// <summary>
    /// Quantity cell: a plain quantity prints on one line; a quantity with a unit symbol prints
    /// the number and the symbol each on their own line, one above the other.
    /// </summary>
    private static void QuantityCell(IContainer cell, TicketItemData item, float fontSize, bool bold)
    {
        // A null unit code is looked up as an empty string. A code with no symbol takes the
        // single-line path through QuantityFormat.Format.
        if (!QuantityFormat.Symbols.TryGetValue(item.UnitCode ?? string.Empty, out var symbol))
        {
            OneLineCell(cell, QuantityFormat.Format(item.Quantity, item.UnitCode), fontSize, bold, alignment: "center");
            return;
        }

        cell.Column(stack =>
        {
            OneLineCell(stack.Item(), QuantityFormat.Number(item.Quantity), fontSize, bold, alignment: "center");
            OneLineCell(stack.Item(), symbol, fontSize, bold, alignment: "center");
        });
    }

    /// <summary>
    /// A cell that keeps its text on a single line: the text is scaled down to fit the cell
    /// instead of wrapping. With an explicit alignment the cell is padded 1.5pt on each side.
    /// </summary>
    private static void OneLineCell(IContainer cell, string text, float fontSize, bool bold,
        string? alignment = null)
    {
        // Only cells with an explicit alignment get the 1.5pt side padding. The name cell passes
        // none and so sits flush.
        var padded = alignment == null ? cell.AlignMiddle() : cell.AlignMiddle().PaddingHorizontal(1.5f);
        var inner = alignment switch
        {
            "center" => padded.AlignCenter(),
            "left" => padded.AlignLeft(),
            _ => padded
        };

        // The box is a fixed 1.75 times the font size, so a 9pt cell is 15.75pt tall. ScaleToFit
        // shrinks text that would overflow the width instead of letting it wrap to a second line.
        Bold(inner.ScaleToFit().Height(fontSize * OneLineBox).AlignMiddle().Text(text).FontSize(fontSize).LineHeight(1f), bold);
    }

    // ============ Totals Block ============
    private static void RenderTotals(IContainer container, JsonElement? config, TicketPrintData data, float fontSize, bool isBold)
    {
        var showSubtotal = GetBool(config, "showSubtotal", true);
        var highlightGrandTotal = GetBool(config, "highlightGrandTotal", true);
        var showCalculations = GetBool(config, "showCalculations", true);
        // A configured grand-total size, like the default of 11, is not multiplied by the printer
        // scale. It is used only when the grand total is highlighted.
        var grandTotalFontSize = GetFloat(config, "grandTotalFontSize", 11);

        container.Column(col =>
        {
            if (showSubtotal)
            {
                AddTotalRow(col, "المجموع", data.Subtotal, data.Currency, isBold, fontSize);
            }

            if (showCalculations)
            {
                foreach (var calc in data.ShownCalculations)
                {
                    AddTotalRow(col, calc.NameAr, calc.Amount, data.Currency, isBold, fontSize - 1);
                }
            }

            col.Item().PaddingVertical(2).LineHorizontal(0.7143596f).LineColor(PrintSafeColors.MutedLine);

            if (highlightGrandTotal)
            {
                AddTotalRow(col, "الإجمالي", data.GrandTotal, data.Currency, isBold: true, fontSize: grandTotalFontSize);
            }
            else
            {
                AddTotalRow(col, "الإجمالي", data.GrandTotal, data.Currency, isBold, fontSize: fontSize);
            }

            // The amount-due row, when the ticket places it with the totals.
            if (data.BalanceRowInTotals && GetBool(config, "showRemainingBalance", true) &&
                BalanceDue(data) is { } balanceDue)
            {
                AddTotalRow(col, BalanceDueLabel, balanceDue, data.Currency, isBold: true, fontSize: fontSize);
            }
        });
    }

    // ============ Payments Block ============
    private static void RenderPayments(IContainer container, JsonElement? config, TicketPrintData data, float fontSize, bool isBold)
    {
        var showChangeAmount = GetBool(config, "showChangeAmount", true);

        container.Column(col =>
        {
            // Each row shows what was tendered: the payment's amount plus the change returned.
            foreach (var payment in data.Payments)
            {
                var payLabel = !string.IsNullOrEmpty(payment.PaymentMethodName) ? payment.PaymentMethodName : payment.PaymentType;
                // The amount printed is what the customer handed over, not what was kept. For
                // example, a 45.00 payment with 5.00 change prints 50.00 on its row, and the
                // change then appears on its own row below.
                AddTotalRow(col, payLabel, payment.Amount + payment.ChangeAmount, data.Currency, isBold, fontSize);
            }

            if (showChangeAmount && data.ChangeAmount > 0)
            {
                AddTotalRow(col, "الباقي", data.ChangeAmount, data.Currency, isBold: true, fontSize: fontSize);
            }

            // Unlike the totals block, this row does not depend on BalanceRowInTotals. A template
            // with both blocks, on a ticket that sets that flag, prints the balance-due row twice.
            if (GetBool(config, "showRemainingBalance", true) &&
                BalanceDue(data) is { } balanceDue)
            {
                AddTotalRow(col, BalanceDueLabel, balanceDue, data.Currency, isBold: true, fontSize: fontSize);
            }
        });
    }

    // ============ Text Block ============
    private static void RenderText(IContainer container, TemplateBlock block, TicketPrintData data, float fontSize, bool isBold)
    {
        var content = GetString(block.Config, "content", "");
        // With useSettingsFooter the block follows the business's receipt footer live,
        // so changing it in settings doesn't require re-saving the template (renderer has no DB).
        if (string.IsNullOrEmpty(content) && GetBool(block.Config, "useSettingsFooter", false))
        {
            content = data.ReceiptFooter ?? "";
        }

        // Substitution runs after the footer fallback, so tokens inside the settings footer are
        // replaced as well.
        content = SubstituteVariables(content, data);

        // A block whose content ends up empty is skipped entirely rather than printing a blank
        // line.
        if (string.IsNullOrEmpty(content)) return;

        var aligned = Align(container, block.Alignment);
        // Bold text always prints in the default colour. The grey fontColor option applies only to
        // non-bold text.
        if (isBold)
        {
            aligned.Text(content).FontSize(fontSize).Bold();
        }
        else
        {
            var fontColor = GetString(block.Config, "fontColor", "");
            if (fontColor == "grey" || fontColor == "gray")
            {
                aligned.Text(content).FontSize(fontSize).FontColor(PrintSafeColors.Muted);
            }
            else
            {
                aligned.Text(content).FontSize(fontSize);
            }
        }
    }

    // ============ Divider Block ============
    private static void RenderDivider(IContainer container, JsonElement? config)
    {
        var style = GetString(config, "style", "solid");
        var thickness = GetFloat(config, "thickness", 0.5f);

        // Stroke pattern [dash, gap] in points.
        float[]? pattern = style switch
        {
            "dashed" => [4f, 2.5f],
            "dotted" => [1f, 1.5f],
            _ => null
        };

        // Thinner strokes are raised to the minimum printable width.
        var thick = MathF.Max(thickness, 0.7143596f);

        var line = container.PaddingVertical(3).LineHorizontal(thick).LineColor(PrintSafeColors.Muted);
        // A solid style has no pattern and draws a continuous line.
        if (pattern != null) line.LineDashPattern(pattern);
    }

    // ============ Spacer Block ============
    private static void RenderSpacer(IContainer container, JsonElement? config)
    {
        var height = GetFloat(config, "height", 5);
        // Padding applies above and below, so the gap is twice the configured height. The default
        // of 5 gives 10pt.
        container.PaddingVertical(height);
    }

    // ============ Barcode / QR Block ============
    /// <summary>
    /// The text a code block encodes: the ticket number by default, the ticket id for the
    /// "ticketId" source (the ticket number when there is none), or a custom template
    /// substituted against the ticket.
    /// </summary>
    public static string ResolveCodeValue(JsonElement? config, TicketPrintData data)
    {
        var source = GetString(config, "source", "ticketNumber");
        return source switch
        {
            "ticketNumber" => data.TicketRef,
            "ticketId" => data.TicketId is { } id && id != Guid.Empty ? id.ToString() : data.TicketRef,
            "custom" => SubstituteVariables(GetString(config, "customValue", ""), data),
            _ => SubstituteVariables(source, data),
        };
    }

    private static void RenderQrCode(IContainer container, TemplateBlock block, TicketPrintData data, float contentWidth,
        Microsoft.Extensions.Logging.ILogger? logger)
    {
        var config = block.Config;
        var value = ResolveCodeValue(config, data);
        // An empty value leaves the block off rather than encoding an empty code.
        if (string.IsNullOrEmpty(value)) return;

        // The configured value is truncated, then held to 1–20. For example, 6.9 becomes 6 and 0
        // becomes 1.
        var perModule = Math.Clamp((int)GetFloat(config, "pixelsPerModule", 6f), 1, 20);
        var size = FitCodeSize(GetFloat(config, "size", DefaultQrSize), DefaultQrSize, contentWidth);
        byte[] bytes;
        try
        {
            bytes = QrCodeGenerator.Generate(value, perModule);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "QR block {BlockId} could not encode its value; the block is left off the receipt", block.Id);
            return;
        }
        Align(container, block.Alignment).Width(size).Height(size).Image(bytes);
    }

    /// <summary>
    /// A 1D barcode, drawn as an image. An EAN-13 request whose value EAN-13 cannot encode is
    /// printed as Code 128 instead; a value no symbology can encode leaves the block off.
    /// </summary>
    private static void RenderBarcode(IContainer container, TemplateBlock block, TicketPrintData data, float contentWidth,
        Microsoft.Extensions.Logging.ILogger? logger)
    {
        var config = block.Config;
        var value = ResolveCodeValue(config, data);
        var requestedFormat = GetString(config, "format", "CODE128");
        var showValue = GetBool(config, "showValue", true);

        // The value is checked after the defaults are read. An empty value prints nothing, with no
        // fallback text.
        if (string.IsNullOrEmpty(value)) return;

        // Without a configured width the barcode spans the printable width.
        var defaultWidth = contentWidth > 0 ? contentWidth : 200f;
        var barcodeWidth = FitCodeSize(GetFloat(config, "width", defaultWidth), defaultWidth, contentWidth);
        var barcodeHeight = FitHeight(GetFloat(config, "height", 60f), 60f);

        // Rasterized at the printed size (203 dpi), so the bars land on whole pixels.
        var pixelWidth = System.Math.Max(1, (int)MathF.Round(barcodeWidth * 203f / 72f));
        var pixelHeight = System.Math.Max(1, (int)MathF.Round(barcodeHeight * 203f / 72f));

        byte[]? bytes = null;
        // The format name is matched case-insensitively. Any format other than EAN13 goes straight
        // to Code 128.
        if (requestedFormat.Equals("EAN13", StringComparison.OrdinalIgnoreCase))
        {
            try { bytes = BarcodeImageGenerator.GenerateEAN13(value, pixelWidth, pixelHeight, showValue); }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Barcode block {BlockId}: EAN-13 cannot encode '{Value}'; printing it as Code 128", block.Id, value);
            }
        }

        // This also catches a failed EAN-13 attempt, whose bytes stay null, so that value gets a
        // second try as Code 128.
        if (bytes == null)
        {
            try { bytes = BarcodeImageGenerator.GenerateCode128(value, pixelWidth, pixelHeight, showValue); }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Barcode block {BlockId} could not encode '{Value}'; the block is left off the receipt", block.Id, value);
                return;
            }
        }

        Align(container, block.Alignment).Width(barcodeWidth).Height(barcodeHeight).Image(bytes);
    }

    private static void RenderLogo(IContainer container, TemplateBlock block, TicketPrintData data, float contentWidth,
        Microsoft.Extensions.Logging.ILogger? logger)
    {
        var config = block.Config;
        var bytes = DecodeImageData(GetString(config, "imageData", "")) ?? DecodeImageData(data.LogoUrl);
        if (bytes == null) return;

        // A hand-edited blob can carry data the decoder cannot read. Probe it first so a bad
        // image only drops its own block and never takes down the print pipeline.
        try
        {
            // The decoded bitmap serves only as a check and is disposed at once. QuestPDF still
            // receives the original bytes.
            using var decodeProbe = SKBitmap.Decode(bytes);
            if (decodeProbe == null)
            {
                logger?.LogWarning("Logo block {BlockId}: the image data is not a picture; the block is left off the receipt", block.Id);
                return;
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Logo block {BlockId}: the image data could not be read; the block is left off the receipt", block.Id);
            return;
        }

        var logoWidth = FitCodeSize(GetFloat(config, "width", 120f), 120f, contentWidth);
        var logoHeight = FitHeight(GetFloat(config, "height", 60f), 60f);

        Align(container, block.Alignment)
            .Width(logoWidth)
            .Height(logoHeight)
            .Image(bytes);
    }

    /// <summary>
    /// Decodes a block's image data: an inline Base64 blob or a legacy
    /// "data:image/...;base64," URI. Remote URLs are not fetched —
    /// the engine draws offline from bytes only.
    /// </summary>
    private static byte[]? DecodeImageData(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        var trimmed = value.Trim();
        // For a data URI, everything up to the first comma is dropped as the media-type prefix. A
        // data URI with no comma yields no image.
        if (trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var commaIndex = trimmed.IndexOf(',');
            if (commaIndex < 0) return null;
            trimmed = trimmed[(commaIndex + 1)..];
        }
        else if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                 trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            // An http or https address is never fetched and yields no image. A caller therefore
            // falls through to its next source or skips the block.
            return null;
        }

        try
        {
            // Text that is not valid Base64 yields null rather than throwing. This is what lets a
            // bad imageData fall back to LogoUrl.
            return Convert.FromBase64String(trimmed);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fits a code or image block's width to the paper: an invalid size falls back to the
    /// default, and a size wider than the printable content width is capped to it.
    /// </summary>
    public static float FitCodeSize(float requested, float defaultSize, float contentWidth)
    {
        // A NaN, infinite, zero or negative request uses the default instead. When the content
        // width is known it caps the result: a 300pt request on 180pt of content prints at 180pt,
        // and with zero width there is no cap.
        var bounded = float.IsFinite(requested) && requested > 0 ? requested : defaultSize;
        return contentWidth > 0 ? MathF.Min(bounded, contentWidth) : bounded;
    }

    /// <summary>
    /// Caps an authored height: an invalid value falls back to the default, and no value can
    /// exceed <see cref="MaxImageHeight"/>.
    /// </summary>
    private static float FitHeight(float requested, float defaultHeight) =>
        MathF.Min(float.IsFinite(requested) && requested > 0 ? requested : defaultHeight, MaxImageHeight);

    // ============ Helpers ============

    private static void AddTotalRow(ColumnDescriptor col, string label, decimal amount, string currency, bool isBold = false, float fontSize = 9f)
    {
        col.Item().Row(row =>
        {
            // Label and amount share the row 3:2, so on 200pt of content the amount cell gets
            // 80pt.
            Bold(row.RelativeItem(3).Text(label).FontSize(fontSize), isBold);
            // The amount stays on one line, like an item price.
            OneLineCell(row.RelativeItem(2),
                FormatMoney(amount) + " " + currency, fontSize, isBold, alignment: "left");
        });
    }

    /// <summary>
    /// Replaces the template tokens ({{ ticketNumber }}, {{ dateTime }}, amounts, business,
    /// branch, cashier, entity and tax-id tokens) with the ticket's values. Amounts go through
    /// the same formatting as the built-in rows.
    /// </summary>
    private static string SubstituteVariables(string template, TicketPrintData data)
    {
        if (string.IsNullOrEmpty(template)) return template;

        // Tokens must match exactly, including the single spaces inside the braces, so
        // "{{ticketNumber}}" is left as written. ticketNumber and displayNumber both resolve to
        // TicketRef. Null text fields become empty strings.
        return template
            .Replace("{{ ticketNumber }}", data.TicketRef)
            .Replace("{{ displayNumber }}", data.TicketRef)
            .Replace("{{ dateTime }}", FormatDate(data.CreatedAt))
            .Replace("{{ date }}", FormatDateOnly(data.CreatedAt))
            .Replace("{{ subtotal }}", FormatMoney(data.Subtotal))
            .Replace("{{ totalTax }}", FormatMoney(data.TotalTax))
            .Replace("{{ totalDiscount }}", FormatMoney(data.TotalDiscount))
            .Replace("{{ grandTotal }}", FormatMoney(data.GrandTotal))
            .Replace("{{ totalPaid }}", FormatMoney(data.TotalPaid))
            .Replace("{{ changeAmount }}", FormatMoney(data.ChangeAmount))
            .Replace("{{ remainingBalance }}", FormatMoney(data.RemainingBalance))
            .Replace("{{ currency }}", data.Currency)
            .Replace("{{ businessName }}", data.BusinessName ?? "")
            .Replace("{{ branchName }}", data.BranchName ?? "")
            .Replace("{{ branchAddress }}", data.BranchAddress ?? "")
            .Replace("{{ branchPhone }}", data.BranchPhone ?? "")
            .Replace("{{ taxId }}", data.TaxId ?? "")
            .Replace("{{ cashierName }}", data.CashierName ?? "")
            .Replace("{{ entityName }}", data.EntityLinks?.FirstOrDefault()?.EntityName ?? "")
            .Replace("{{ entityTypeName }}", data.EntityLinks?.FirstOrDefault()?.EntityTypeName ?? "");
    }

    /// <summary>
    /// Monetary formatting: two decimals with invariant-culture digits and separators.
    /// </summary>
    private static string FormatMoney(decimal amount) => amount.ToString("N2", CultureInfo.InvariantCulture);

    private static string FormatDate(string? isoDate)
    {
        if (string.IsNullOrEmpty(isoDate)) return "";
        // RoundtripKind keeps a trailing Z or offset, so ToLocalTime converts to the server's
        // local zone. A string that does not parse is printed unchanged rather than dropped.
        if (DateTime.TryParse(isoDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            return dt.ToLocalTime().ToString("yyyy/MM/dd  hh:mm tt", new CultureInfo("ar-EG"));
        return isoDate;
    }

    /// <summary>
    /// Date-only formatting for the {{ date }} token. Same parse as <see cref="FormatDate"/>,
    /// time omitted.
    /// </summary>
    private static string FormatDateOnly(string? isoDate)
    {
        // Same rules as FormatDate: empty input gives an empty string, and unparseable input is
        // returned unchanged.
        if (string.IsNullOrEmpty(isoDate)) return "";
        if (DateTime.TryParse(isoDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
            return dt.ToLocalTime().ToString("yyyy/MM/dd", new CultureInfo("ar-EG"));
        return isoDate;
    }

    private static bool GetBool(JsonElement? config, string property, bool defaultValue = false)
    {
        // A missing config, a missing key, or a value that is not a JSON boolean all yield the
        // default. A string "true" does not count.
        if (config == null) return defaultValue;
        if (config.Value.TryGetProperty(property, out var val))
        {
            if (val.ValueKind == JsonValueKind.True) return true;
            if (val.ValueKind == JsonValueKind.False) return false;
        }
        return defaultValue;
    }

    private static string GetString(JsonElement? config, string property, string defaultValue = "")
    {
        if (config == null) return defaultValue;
        // Only JSON strings are read. A number or boolean under the key falls back to the default.
        if (config.Value.TryGetProperty(property, out var val) && val.ValueKind == JsonValueKind.String)
            return val.GetString() ?? defaultValue;
        return defaultValue;
    }

    private static float GetFloat(JsonElement? config, string property, float defaultValue = 0)
    {
        if (config == null) return defaultValue;
        // Only JSON numbers are read, narrowed from double to float. A numeric string such as "12"
        // yields the default.
        if (config.Value.TryGetProperty(property, out var val) && val.ValueKind == JsonValueKind.Number)
            return (float)val.GetDouble();
        return defaultValue;
    }

    /// <summary>
    /// Which item-table columns a block prints. The editor persists a card's checkbox
    /// here; with no <c>columns</c> object the four-column table reads exactly
    /// as it always did, so every template saved before the switches existed
    /// keeps its receipt. Unknown keys are ignored. The unit price and the total
    /// are independent switches here: a receipt that drops only the unit price
    /// must still print a table.
    /// </summary>
    private readonly record struct ItemColumns(bool Name, bool Quantity, bool UnitPrice, bool TotalPrice)
    {
        public bool AnyPrice => UnitPrice || TotalPrice;

        public static ItemColumns Read(JsonElement? config)
        {
            // A missing or non-object "columns" value leaves every switch at its default of true,
            // which gives the full four-column table.
            JsonElement? columns = config is { } c &&
                c.TryGetProperty("columns", out var cols) && cols.ValueKind == JsonValueKind.Object
                    ? cols
                    : null;

            return new ItemColumns(
                GetBool(columns, "name", true),
                GetBool(columns, "quantity", true),
                GetBool(columns, "unitPrice", true),
                GetBool(columns, "totalPrice", true));
        }
    }
}
