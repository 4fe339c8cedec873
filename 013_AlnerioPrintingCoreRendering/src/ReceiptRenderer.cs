using System.Globalization;
using System.Text.Json;
using Alnerio.Printing.Core.Layout;
using Alnerio.Printing.Core.Models;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Alnerio.Printing.Core.Rendering;

/// <summary>
/// Renders receipts to a single label-width PNG.
///
/// Two paths (selected in the API by whether the active template carries a
/// block layout):
///  - RenderFromBlocks: editable block layout (mirrors the TS preview 1:1),
///  - RenderToImage: default receipt, now also composed with QuestPDF instead of
///    ImageSharp+Fluid/RazorLight — one engine, real Arabic shaping.
/// </summary>
public class ReceiptRenderer
{
    private readonly ILogger<ReceiptRenderer> _logger;

    // The single named conversion source — composition and layout use the same rasterDpi.
    private const int Dpi = 203;

    private static readonly Fluid.FluidParser Parser = new();

    public const string OrderSlipStamp = "** طلب — ليس إيصال البيع **\nOrder — not the sale receipt";

    public ReceiptRenderer(ILogger<ReceiptRenderer> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Renders a block-based template (page + ordered blocks) to a single PNG — the
    /// same look as the in-app template preview. Blocks with visible == false, and
    /// totals/payments blocks when HideTotals is set, are skipped.
    /// </summary>
    public byte[] RenderFromBlocks(string contentJson, string dataJson, int paperWidthMm = 80)
    {
        // Keys match regardless of case, so camelCase JSON fills the PascalCase models.
        var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var data = JsonSerializer.Deserialize<TicketPrintData>(dataJson, jsonOptions)
                   ?? throw new InvalidOperationException("Failed to deserialize print data JSON.");
        var content = JsonSerializer.Deserialize<TemplateContent>(contentJson, jsonOptions)
                      ?? throw new InvalidOperationException("Failed to deserialize template content JSON.");

        // Resolve the paper width ONCE: the template width (clamped to the printer's
        // paper) feeds the page layout.
        var width = ReceiptWidth.Resolve(content.Page?.WidthMm, paperWidthMm);
        if (width.Clamped)
        {
            _logger.LogWarning(
                "Template page width {TemplateWidth}mm is wider than the printer's {PrinterWidth}mm paper; the receipt is laid out at {PrinterWidth}mm instead",
                width.TemplateWidthMm, width.PrinterWidthMm, width.PrinterWidthMm);
        }

        var page = content.Page ?? new TemplatePage();
        // This overwrites the width on the deserialized page object, so every later size,
        // including content width and margins, uses the resolved width rather than the designed
        // one.
        page.WidthMm = width.WidthMm;

        // Visible == null counts as visible, and only an explicit false hides a block. OrderBy is
        // stable, so blocks with equal Order keep their JSON order.
        var blocks = content.Blocks
            .Where(b => b.Visible != false)
            .Where(b => !(data.HideTotals && (b.Type == "totals" || b.Type == "payments")))
            .OrderBy(b => b.Order)
            .ToList();
        // This runs after the visibility and HideTotals filters. When no payments block survives,
        // including when HideTotals removed it, the balance row moves into the totals block so it
        // is still printed once.
        data.BalanceRowInTotals = !blocks.Any(b => b.Type == "payments");

        byte[] result;
        try
        {
            // The stamp is included only on the full page, never on the per-block probes.
            result = RenderPage(page, blocks, data, includeCopyStamp: true, logger: _logger);
        }
        catch (Exception ex)
        {
            // A block that cannot be laid out must not cost the whole receipt:
            // render each block on its own to find the offender(s) and print
            // everything else.
            var good = new List<TemplateBlock>();
            foreach (var block in blocks)
            {
                try
                {
                    // The stamp is left out here so a block is judged only on its own layout. A
                    // stamp failure cannot get a good block dropped.
                    RenderPage(page, [block], data, includeCopyStamp: false, logger: _logger);
                    good.Add(block);
                }
                catch (Exception blockEx)
                {
                    _logger.LogWarning(blockEx,
                        "Skipping receipt block {BlockId} ({BlockType}): it cannot be laid out on a {Width}mm page",
                        block.Id, block.Type, page.WidthMm);
                }
            }

            _logger.LogWarning(ex,
                "Receipt rendered without {Skipped} unrenderable block(s)", blocks.Count - good.Count);
            // This second pass is not guarded. If the reduced set still fails, including when the
            // stamp itself is what throws, the exception reaches the caller. With n blocks, a
            // failing receipt is composed up to n + 2 times.
            result = RenderPage(page, good, data, includeCopyStamp: true, logger: _logger);
        }

        _logger.LogInformation("Rendered block-based receipt image: {Bytes} bytes, paper width: {Width}mm",
            result.Length, width.WidthMm);
        return result;
    }

    /// <summary>One mm → PDF point conversion: QuestPDF sizes element heights in
    /// points while rasterization uses dots per inch — two conventions meet
    /// in the renderer, so the conversion lives in one place.</summary>
    private static float Pt(float mm) => mm * 72f / 25.4f;

    /// <summary>Page width incl. our slack: QuestPDF undersizes the raster by a
    /// rounding pixel, which (ContinuousSize => AllPages) clips the logo on its
    /// final row.</summary>
    public static float PageWidthPt(TemplatePage page)
        => PaperSizes.DotsFor((int)MathF.Round(page.WidthMm), Dpi) * 72f / Dpi + 0.01f;

    /// <summary>Content width: the page minus left/right margins, less the
    /// <=1px-per-side rounding the chain can add.</summary>
    public static float ContentWidthPt(TemplatePage page)
        => MathF.Max(1f, PageWidthPt(page) - Pt(page.MarginLeftMm) - Pt(page.MarginRightMm) - 0.5f);

    private static byte[] RenderPage(TemplatePage page, IReadOnlyList<TemplateBlock> blocks,
        TicketPrintData data, bool includeCopyStamp, ILogger logger)
    {
        // A FontScalePct of 100 gives 1.0, and 150 gives 1.5. The same factor scales the stamp and
        // the default text size.
        var scale = page.FontScalePct / 100f;
        var pageWidth = PageWidthPt(page);
        var contentWidth = ContentWidthPt(page);

        var images = Document.Create(container =>
        {
            container.Page(pg =>
            {
                // A continuous page grows to fit its content, so one receipt always yields exactly
                // one image.
                pg.ContinuousSize(pageWidth);
                pg.MarginTop(Pt(page.MarginTopMm));
                pg.MarginBottom(Pt(page.MarginBottomMm));
                // Horizontal margins come from the template.
                pg.MarginLeft(Pt(page.MarginLeftMm));
                pg.MarginRight(Pt(page.MarginRightMm));
                // Right-to-left flow places the first RelativeItem of every row at the right edge.
                // Row items are declared in reading order for Arabic.
                pg.ContentFromRightToLeft();

                pg.DefaultTextStyle(style => style
                    .FontFamily("Segoe UI", "Tahoma", "Arial")
                    .FontSize(10f * scale)
                    .LineHeight(page.LineSpacing)
                    .LetterSpacing(0.02f));

                pg.Content().Column(col =>
                {
                    // Copy stamp leads the snapshot page (template path).
                    if (includeCopyStamp && StampText(data) is not null)
                    {
                        // The stamp is placed first in the column so it heads the receipt above
                        // every block.
                        col.Item().Element(c => RenderCopyStamp(c, scale, data));
                    }

                    foreach (var block in blocks)
                    {
                        // Each block gets the precomputed content width, so blocks measure against
                        // the same width QuestPDF lays them out in.
                        col.Item().Element(c => BlockRenderer.Render(c, block, data, scale, contentWidth, logger));
                    }

                    // Trailing 1pt spacer so the bottom margin actually counts.
                    col.Item().Height(1f);
                });
            });
        }).GenerateImages(new ImageGenerationSettings
        {
            RasterDpi = Dpi,
            ImageFormat = ImageFormat.Png,
        });

        // Because of the continuous page size, this list holds a single PNG.
        return images.First();
    }

    /// <summary>
    /// Paper width from a block-based template, falling back to the printer's width.
    /// </summary>
    public static int ReadPageWidthMm(string contentJson, int printerWidthMm)
        => ResolveWidth(contentJson, printerWidthMm).WidthMm;

    /// <summary>The width a receipt will actually be painted at.</summary>
    public static ReceiptWidth ResolveWidth(string contentJson, int printerWidthMm)
    {
        // A null value here means the template designs no width, and Resolve then uses the
        // printer's width.
        float? designed = null;
        // Any parse failure, including malformed JSON, is swallowed. Width lookup must never block
        // printing.
        try
        {
            var content = JsonSerializer.Deserialize<TemplateContent>(contentJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            designed = content?.Page?.WidthMm;
        }
        catch
        {
            // Unreadable template — fall back to the printer width.
        }
        return ReceiptWidth.Resolve(designed, printerWidthMm);
    }

    public static int ReadFeedLinesAfter(string contentJson, int fallback = 4)
    {
        try
        {
            var content = JsonSerializer.Deserialize<TemplateContent>(contentJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A page or FeedLinesAfter value that is missing falls back to the caller's value, 4
            // by default.
            return content?.Page?.FeedLinesAfter ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Renders a structured ticket (type-aware) to a single label-width PNG:
    /// kitchen ticket or thermal receipt.
    /// This is the default render path — template blocks apply only when the active
    /// template carries an editable block layout.
    /// </summary>
    public byte[] RenderToImage(string templateContent, string dataJson, int paperWidthMm = 80)
    {
        // `templateContent` stays in the contract but is not consumed:
        // the default path is this structured layout, and block templates have
        // their own path (RenderFromBlocks).
        _ = templateContent;
        var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var data = JsonSerializer.Deserialize<TicketPrintData>(dataJson, jsonOptions)
                   ?? throw new InvalidOperationException("Failed to deserialize print data JSON.");

        var result = RenderStructuredReceipt(data, paperWidthMm);
        _logger.LogInformation("Rendered receipt image: {Bytes} bytes, paper width: {Width}mm",
            result.Length, paperWidthMm);
        return result;
    }

    /// <summary>
    /// Type-aware structured ticket: kitchen ticket (no prices) vs the
    /// thermal receipt. This is the default render path.
    /// </summary>
    private static byte[] RenderStructuredReceipt(TicketPrintData data, int paperWidthMm)
    {
        // This uses the same dots-to-points formula as PageWidthPt but takes the printer width
        // directly. Here there is no template width to clamp and no millimetre rounding.
        var pageWidth = PaperSizes.DotsFor(paperWidthMm, Dpi) * 72f / Dpi + 0.01f;

        var images = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.ContinuousSize(pageWidth);
                // These margins are fixed in points, unlike the template path, which reads margins
                // in millimetres from the page.
                page.MarginHorizontal(8f);
                page.MarginVertical(12f);
                page.ContentFromRightToLeft();

                page.DefaultTextStyle(style => style
                    .FontSize(10f)
                    .FontFamily("Segoe UI", "Tahoma", "Arial")
                    .LetterSpacing(0.02f));

                page.Content().Column(col =>
                {
                    col.Spacing(2f);

                    // On kitchen tickets the stamp still comes first, followed by the kitchen
                    // heading and the ticket reference.
                    if (data.IsKitchen)
                    {
                        // Kitchen ticket — ORDER-keyed, prices structurally absent.
                        if (StampText(data) is not null)
                        {
                            col.Item().Element(c => RenderCopyStamp(c, 1f, data));
                        }
                        col.Item().AlignCenter().Text("** تذكرة مطبخ **").FontSize(13f).Bold();
                        col.Item().AlignCenter().Text($"#{data.TicketRef}").FontSize(11f).Bold();
                        // Only the first linked entity is shown, and a ticket with no links (null
                        // or empty) gets no entity line.
                        var entity = data.EntityLinks?.FirstOrDefault();
                        if (entity is not null)
                        {
                            col.Item().AlignCenter().Text($"{entity.EntityTypeName}: {entity.EntityName}").FontSize(10f);
                        }
                    }
                    else
                    {
                        // Thermal receipt (common case).
                        if (StampText(data) is not null)
                        {
                            col.Item().Element(c => RenderCopyStamp(c, 1f, data));
                        }
                        col.Item().AlignCenter().Text($"فاتورة رقم: #{data.TicketRef}").FontSize(12f).Bold();
                    }

                    var date = FormatDate(data.CreatedAt);
                    col.Item().AlignCenter().Text(date).FontSize(8f).FontColor(PrintSafeColors.Muted);

                    col.Item().PaddingVertical(3f).LineHorizontal(0.7143596f).LineColor(PrintSafeColors.Muted);

                    // Items table
                    if (data.OrderLines.Count > 0)
                    {
                        // The price columns are dropped from both the header and every item row
                        // together, so their relative widths (4:1 or 4:1:2:2) stay aligned.
                        var withPrices = !data.IsKitchen;
                        col.Item().Row(row =>
                        {
                            row.RelativeItem(4f).Text("الصنف").FontSize(8f).Bold();
                            row.RelativeItem(1f).AlignCenter().Text("الكمية").FontSize(8f).Bold();
                            if (withPrices)
                            {
                                row.RelativeItem(2f).AlignLeft().Text("السعر").FontSize(8f).Bold();
                                row.RelativeItem(2f).AlignLeft().Text("الإجمالي").FontSize(8f).Bold();
                            }
                        });

                        col.Item().PaddingVertical(1f).LineHorizontal(0.7143596f).LineColor(PrintSafeColors.MutedLine);

                        foreach (var item in data.OrderLines)
                        {
                            {
                                {
                                    col.Item().Row(row =>
                                    {
                                        row.RelativeItem(4f)
                                            .Text(item.ProductNameAr).FontSize(9f);
                                        row.RelativeItem(1f)
                                            .AlignCenter().Text(QuantityFormat.Format(item.Quantity, item.UnitCode)).FontSize(9f);
                                        if (withPrices)
                                        {
                                            row.RelativeItem(2f)
                                                .AlignLeft().Text(FormatMoney(item.UnitPrice)).FontSize(9f);
                                            row.RelativeItem(2f)
                                                .AlignLeft().Text(FormatMoney(item.TotalPrice)).FontSize(9f).Bold();
                                        }
                                    });

                                    // Note/meta line under the name row
                                    var noteLine = QuantityFormat.NoteLine(item.Notes, item.TimedMinutes, item.IsVoided);
                                    // A null note line means the item has no notes, timing or void
                                    // mark, so nothing extra is printed.
                                    if (noteLine is not null)
                                    {
                                        col.Item().PaddingRight(12f).Text(t =>
                                        {
                                            t.Span("» " + noteLine).FontSize(8f).Bold();
                                        });
                                    }
                                }

                                // Recipe customisations as sub-lines.
                                foreach (var kc in item.RecipeCustomizations)
                                {
                                    col.Item().PaddingRight(12f).Text(t =>
                                    {
                                        if (kc.Action == RecipeCustomizationAction.Removed)
                                        {
                                            t.Span("  - " + kc.OriginalNameAr).FontSize(7f).FontColor(PrintSafeColors.Removed);
                                        }
                                        else
                                        {
                                            t.Span("  → " + kc.OriginalNameAr + " → " + (kc.SubstituteNameAr ?? ""))
                                                .FontSize(7f).FontColor(PrintSafeColors.Substituted);
                                        }

                                        // Zero adjustments are not printed, and kitchen tickets
                                        // never show any adjustment.
                                        if (kc.PriceAdjustment != 0 && withPrices)
                                        {
                                            t.Span("  " + FormatMoney(kc.PriceAdjustment)).FontSize(7f).FontColor(PrintSafeColors.Muted);
                                        }
                                    });
                                }

                                // Modifier lines
                                foreach (var mod in item.Modifiers)
                                {
                                    col.Item().PaddingRight(12f).Text(t =>
                                    {
                                        t.Span("  + ").FontSize(7f).FontColor(PrintSafeColors.Muted);
                                        t.Span(mod.NameAr).FontSize(7f).FontColor(PrintSafeColors.Muted);
                                        // The same rule applies here: a zero adjustment or a
                                        // kitchen ticket hides the price.
                                        if (mod.PriceAdjustment != 0 && withPrices)
                                        {
                                            t.Span("  " + FormatMoney(mod.PriceAdjustment)).FontSize(7f).FontColor(PrintSafeColors.Muted);
                                        }
                                    });
                                }

                                // Line-level discount note — placed after modifiers so the
                                // reason reads next to its own item.
                                if (withPrices && item.LineDiscount > 0)
                                {
                                    col.Item().PaddingRight(12f).Text(t =>
                                    {
                                        t.Span("  " + BlockRenderer.LineDiscountText(item.LineDiscount)).FontSize(7f).Bold();
                                    });
                                }
                            }
                        }
                    }

                    // Totals, payments and footer; HideTotals removes them
                    // (kitchen never carries totals).
                    if (!data.IsKitchen && !data.HideTotals)
                    {
                    col.Item().PaddingVertical(3f).LineHorizontal(0.7143596f).LineColor(PrintSafeColors.Muted);

                    // Clean total calculations (subtotal → tax → service → fees)
                    AddTotalRow(col, "المجموع", data.Subtotal, data.Currency);
                    // Only the calculations the data marks as shown are printed, each on its own
                    // smaller 8 pt row between the subtotal and the grand total.
                    foreach (var calc in data.ShownCalculations)
                    {
                        AddTotalRow(col, calc.NameAr, calc.Amount, data.Currency, false, 8f);
                    }

                    // Clean divider
                    col.Item().PaddingVertical(2f).LineHorizontal(0.7143596f)
                        .LineColor(PrintSafeColors.MutedLine);

                    // Grand total - bold
                    AddTotalRow(col, "الإجمالي",
                        data.GrandTotal,
                        data.Currency,
                        true, 11f);

                    // Clean divider before payments
                    col.Item().PaddingVertical(3f).LineHorizontal(0.7143596f)
                        .LineColor(PrintSafeColors.Muted);

                    // Payments
                    foreach (var payment in data.Payments)
                    {
                        // An empty method name falls back to the payment type label.
                        var paymentMethod = !string.IsNullOrEmpty(payment.PaymentMethodName)
                            ? payment.PaymentMethodName : payment.PaymentType;
                        // The amount tendered is printed, not the amount applied. For example, a
                        // payment of 90 with change of 10 prints 100.
                        AddTotalRow(col, paymentMethod, payment.Amount + payment.ChangeAmount, data.Currency);
                    }

                    // The change row appears only for a positive change amount, so zero or
                    // negative change prints nothing.
                    if (data.ChangeAmount > 0)
                    {
                        AddTotalRow(col, "الباقي", data.ChangeAmount, data.Currency, true);
                    }

                    // Residual balance — single source: BlockRenderer.BalanceDue.
                    var remaining = BlockRenderer.BalanceDue(data);
                    // A null balance means nothing is outstanding, and no row is printed.
                    if (remaining is { } rem)
                    {
                        AddTotalRow(col, "المبلغ المتبقي", rem, data.Currency, true);
                    }

                    // Footer
                    col.Item().PaddingVertical(4f).LineHorizontal(0.7143596f)
                        .LineColor(PrintSafeColors.Muted);
                    col.Item().AlignCenter().PaddingTop(4f).Text("شكراً لزيارتكم").FontSize(10f);
                    }
                });
            });
        }).GenerateImages(new ImageGenerationSettings
        {
            RasterDpi = Dpi,
            ImageFormat = ImageFormat.Png,
        });

        return images.First();
    }


    /// <summary>The prominent centered stamp's text for a context, or null when the
    /// document carries none (plain sale-style tickets). The ORDER SLIP context
    /// gets a stamp of its own: a slip is a non-fiscal artifact and must never be
    /// mistaken for the fiscal receipt.</summary>
    public static string? StampText(TicketPrintData data)
    {
        // Issuance, when present, decides the stamp alone, and the flags below are ignored.
        if (data.Issuance is { } issuance)
        {
            return IssuanceStamp.Text(issuance);
        }

        // Fallback for contexts without Issuance.
        if (data.IsOrderSlip) return OrderSlipStamp;
        if (data.IsVoided) return "** ملغاة - VOIDED **";
        if (data.IsPreBill) return "** حساب مبدئي — غير مدفوع - PRE-BILL **";
        return data.IsCopy ? "** نسخة - COPY **" : null; // null = no stamp
    }

    /// <summary>Bordered, centered black-bold stamp — shared by the template-page
    /// preface and the structured ticket layouts.</summary>
    internal static void RenderCopyStamp(IContainer container, float scale, TicketPrintData data)
    {
        // The COPY text is only a fallback. The callers shown here check StampText for null before
        // calling.
        container.PaddingBottom(4f).AlignCenter()
            .Border(1f).BorderColor(Colors.Black)
            .PaddingHorizontal(6f).PaddingVertical(1f)
            .Text(StampText(data) ?? "** نسخة - COPY **")
            .FontSize(12f * scale).Bold().FontColor(Colors.Black);
    }

    private static void AddTotalRow(ColumnDescriptor col,
        string label, decimal amount, string currency, bool isBold = false, float fontSize = 9f)
    {
        col.Item().Row(row =>
        {
            var labelContainer = row.RelativeItem(3f);
            // In a right-to-left row, AlignLeft pushes amounts to the page's far edge, opposite
            // their labels.
            var valueContainer = row.RelativeItem(2f).AlignLeft();

            if (isBold)
            {
                labelContainer.Text(label).FontSize(fontSize).Bold();
                valueContainer.Text(FormatMoney(amount) + " " + currency)
                    .FontSize(fontSize).Bold();
            }
            else
            {
                labelContainer.Text(label).FontSize(fontSize);
                valueContainer.Text(FormatMoney(amount) + " " + currency).FontSize(fontSize);
            }
        });
    }

    /// <summary>Money formatting: two decimals, invariant culture.</summary>
    private static string FormatMoney(decimal amount) => amount.ToString("N2", CultureInfo.InvariantCulture);

    private static string FormatDate(string? isoDate)
    {
        // A null or empty date yields an empty line, not an exception.
        if (string.IsNullOrEmpty(isoDate)) return "";
        // RoundtripKind keeps a trailing Z or offset as UTC or local. ToLocalTime then treats an
        // unmarked, unspecified time as UTC.
        if (DateTime.TryParse(isoDate, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var dt))
        {
            // The ar-EG culture supplies the AM/PM designator text, and the time is in 12-hour
            // form.
            return dt.ToLocalTime().ToString("yyyy/MM/dd  hh:mm tt",
                new CultureInfo("ar-EG"));
        }
        // An unparseable date is printed as received rather than dropped.
        return isoDate;
    }
}
