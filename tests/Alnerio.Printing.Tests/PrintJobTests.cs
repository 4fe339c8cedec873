/*
 * Tests the print job processor over a fresh PrintingFixtures per test. It covers driver-mode PNG
 * rendering at the printer's paper width, ESC/POS raster output with an optional cut and drawer
 * kick, and raw jobs reaching a folder-backed queue. It also covers file-mode output and refusal
 * codes for bad targets. Output is compared with a second RenderEscPosBytesAsync call for the same
 * job, so rendering must give identical bytes each time.
 */
using Alnerio.Printing.Core.Layout;
using Alnerio.Printing.Transport;
using SkiaSharp;

namespace Alnerio.Printing.Tests;

public class PrintJobTests
{
    [Theory]
    [InlineData(PrintingFixtures.SeededReceiptTemplate, 58, null, 58)]
    [InlineData(PrintingFixtures.SeededReceiptTemplate, 80, null, 80)]
    [InlineData("{}", 80, null, 80)]
    [InlineData(PrintingFixtures.SeededReceiptTemplate, 58, 80, 58)] // designed wider than the paper: clamped
    [InlineData(PrintingFixtures.SeededReceiptTemplate, 80, 58, 58)] // designed narrower: kept
    public async Task Renders_receipt_png_at_printer_width(string template, int paperWidth, int? pageWidthMm, int expectedMm)
    {
        using var fx = new PrintingFixtures();
        // Inserting at index 1 puts a page object just after the opening brace, so the template
        // becomes {"page":{"widthMm":80},"blocks":...}.
        if (pageWidthMm is not null) template = template.Insert(1, $"\"page\":{{\"widthMm\":{pageWidthMm}}},");

        var image = await fx.Processor.RenderDriverImageAsync(PrintingFixtures.Job(template, "Till", PrintMode.Driver, paperWidth));

        using var bitmap = SKBitmap.Decode(image.PngBytes);
        // Width resolves to the smaller of paper and designed page: page 80 on 58 paper gives 58,
        // and page 58 on 80 paper keeps 58.
        Assert.Equal(expectedMm, image.PaperWidthMm);
        Assert.Equal(PaperSizes.DotsFor(expectedMm, 203), bitmap.Width);
        Assert.True(bitmap.Height > bitmap.Width, "a receipt with lines and totals is taller than wide");
        // Samples every second pixel in both directions and counts red below 128 as dark, so more
        // than 500 dark samples shows something was drawn.
        var dark = 0;
        for (var y = 0; y < bitmap.Height; y += 2)
            for (var x = 0; x < bitmap.Width; x += 2)
                if (bitmap.GetPixel(x, y).Red < 128) dark++;
        Assert.True(dark > 500, $"only {dark} dark samples: nothing was drawn");
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task Builds_escpos_with_raster_cut_and_drawer_kick(bool hasCutter, bool hasCashDrawer)
    {
        using var fx = new PrintingFixtures();
        var job = PrintingFixtures.Job(PrintingFixtures.SeededReceiptTemplate, "Till", PrintMode.Raw,
            hasCutter: hasCutter, hasCashDrawer: hasCashDrawer);

        var bytes = await fx.Processor.RenderEscPosBytesAsync(job);

        Assert.Equal(EscPosCommands.Initialize, bytes[..2]);
        // GS v 0, normal density, 80 bytes (640 dots) per row.
        Assert.Equal(new byte[] { 0x1D, 0x76, 0x30, 0x00, 80, 0 }, bytes[2..8]);
        var cut = EscPosCommands.FeedAndCut(4);
        var kick = EscPosCommands.OpenCashDrawerPin2;
        // With a drawer the bytes end in feed-and-cut followed by the kick; the no-drawer row also
        // has no cutter and ends in four line feeds.
        var tail = hasCashDrawer ? cut.Concat(kick).ToArray() : [0x0A, 0x0A, 0x0A, 0x0A];
        Assert.Equal(tail, bytes[^tail.Length..]);
        // Beyond the tail, the kick and the cut must each appear anywhere only when their flag is
        // set.
        Assert.Equal(hasCashDrawer, Contains(bytes, kick));
        Assert.Equal(hasCutter, Contains(bytes, cut));
    }

    [Fact]
    public async Task Raw_job_reaches_the_printer_queue_with_its_escpos_bytes()
    {
        using var fx = new PrintingFixtures();
        fx.InstallQueue("EPSON TM-T20III");
        var job = PrintingFixtures.Job(PrintingFixtures.SeededReceiptTemplate, "EPSON TM-T20III", PrintMode.Raw, hasCashDrawer: true);

        var result = await fx.Processor.ProcessJobAsync(job);

        Assert.True(result.Success, result.ErrorMessage);
        // The queue folder must hold exactly one spooled file, whose bytes equal a fresh render of
        // the same job.
        var spooled = Assert.Single(fx.Spooler.Jobs("EPSON TM-T20III"));
        Assert.Equal(await fx.Processor.RenderEscPosBytesAsync(job), await File.ReadAllBytesAsync(spooled));
    }

    [Fact]
    public async Task File_job_writes_escpos_and_png_to_its_folder()
    {
        using var fx = new PrintingFixtures();
        var job = PrintingFixtures.Job("{}", "Kitchen copies", PrintMode.File);

        var result = await fx.Processor.ProcessJobAsync(job);

        Assert.True(result.Success, result.ErrorMessage);
        // File mode writes into a folder under OutputRoot named after the printer target; the PNG
        // name carries 80mm from the default paper width.
        var files = Directory.GetFiles(Path.Combine(fx.OutputRoot, "Kitchen copies"));
        var escpos = Assert.Single(files, f => f.EndsWith(".escpos.bin"));
        var png = Assert.Single(files, f => f.EndsWith(".80mm.png"));
        Assert.Equal(await fx.Processor.RenderEscPosBytesAsync(job), await File.ReadAllBytesAsync(escpos));
        using var bitmap = SKBitmap.Decode(await File.ReadAllBytesAsync(png));
        Assert.Equal(PaperSizes.DotsFor(80, 203), bitmap.Width);
    }

    [Theory]
    [InlineData("No Such Printer", PrintMode.Raw, PrintQueueRefusedException.QueueNotFound)]
    [InlineData("No Such Printer", PrintMode.Driver, PrintQueueRefusedException.QueueNotFound)]
    [InlineData(@"\\FRONT-PC\Receipt", PrintMode.Raw, PrintQueueRefusedException.NetworkTargetRefused)]
    [InlineData("../outside", PrintMode.File, PrintQueueRefusedException.FileTargetInvalid)]
    public async Task Refused_target_fails_with_its_code(string target, PrintMode mode, string code)
    {
        using var fx = new PrintingFixtures();

        var result = await fx.Processor.ProcessJobAsync(PrintingFixtures.Job("{}", target, mode));

        Assert.False(result.Success);
        Assert.Equal(code, result.ErrorCode);
        // "../outside" taken from OutputRoot would land at Root/outside, so its absence shows the
        // refused target wrote nothing there.
        Assert.False(Directory.Exists(Path.Combine(fx.Root, "outside")));
    }

    /// <summary>
    /// Span IndexOf searches for the whole byte sequence, not a single byte.
    /// </summary>
    private static bool Contains(byte[] haystack, byte[] needle)
        => haystack.AsSpan().IndexOf(needle) >= 0;
}
