using System.Text.Json;
using Alnerio.Printing.Core.Models;
using Alnerio.Printing.Core.Rendering;
using Alnerio.Printing.Transport;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace Alnerio.Printing.Core;

/// <summary>A receipt rendered for a printer's driver.</summary>
public sealed record DriverImage(byte[] PngBytes, int PaperWidthMm);

/// <summary>A receipt rendered for File mode: the ESC/POS a raw printer would get, and the picture.</summary>
public sealed record FileBundle(byte[] EscPosBytes, byte[] PngBytes, int PaperWidthMm);

/// <summary>
/// Renders a print job (block template when the template has blocks, else the default receipt)
/// and, for jobs printed on this machine, hands it to the transport in the printer's mode.
/// </summary>
public class PrintJobProcessor
{
    private const byte LineFeed = 0x0A;

    private readonly ReceiptRenderer _renderer;
    private readonly PrinterService _printerService;
    private readonly ILogger<PrintJobProcessor> _logger;

    public PrintJobProcessor(ReceiptRenderer renderer, PrinterService printerService, ILogger<PrintJobProcessor> logger)
    {
        _renderer = renderer;
        _printerService = printerService;
        _logger = logger;
    }

    /// <summary>Prints the job on this machine. Failures come back as the result, never thrown.</summary>
    public async Task<PrintResult> ProcessJobAsync(PrintJobData job)
    {
        try
        {
            switch (job.PrintMode)
            {
                case PrintMode.Raw:
                    await _printerService.PrintRawAsync(job.PrinterName, await RenderEscPosBytesAsync(job));
                    break;
                case PrintMode.Driver:
                    var image = await RenderDriverImageAsync(job);
                    await _printerService.PrintImageAsync(job.PrinterName, image.PngBytes, image.PaperWidthMm);
                    if (job.HasCashDrawer)
                    {
                        try
                        {
                            await _printerService.PrintRawAsync(job.PrinterName, EscPosCommands.OpenCashDrawerPin2);
                        }
                        catch (Exception ex)
                        {
                            // The receipt printed; a queue that refuses RAW only costs the kick.
                            _logger.LogWarning(ex, "Cash drawer kick failed on '{Target}' (the queue may not accept RAW)", job.PrinterName);
                        }
                    }
                    break;
                case PrintMode.File:
                    var bundle = await RenderFileBundleAsync(job);
                    await _printerService.SaveToFileAsync(bundle.EscPosBytes, bundle.PngBytes, bundle.PaperWidthMm, job.PrinterName);
                    break;
                default:
                    return new PrintResult(false, $"{job.PrintMode} printers print on the client, not through a print queue.")
                    {
                        ErrorCode = "PRINT_MODE_UNSUPPORTED",
                    };
            }

            _logger.LogInformation("Print job {JobId} printed on '{Printer}' ({Mode})", job.JobId, job.PrinterName, job.PrintMode);
            return new PrintResult(true);
        }
        catch (PrintQueueRefusedException ex)
        {
            _logger.LogWarning("Print job {JobId} refused by '{Printer}': {Code} {Message}", job.JobId, job.PrinterName, ex.Code, ex.Message);
            return new PrintResult(false, ex.Message) { ErrorCode = ex.Code };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Print job {JobId} failed on '{Printer}'", job.JobId, job.PrinterName);
            return new PrintResult(false, ex.Message);
        }
    }

    /// <summary>The receipt as a PNG and the paper width it was laid out for.</summary>
    public Task<DriverImage> RenderDriverImageAsync(PrintJobData job)
        => Task.Run(() =>
        {
            var (png, widthMm) = Render(job);
            return new DriverImage(png, widthMm);
        });

    /// <summary>ESC/POS for a raw printer: the receipt as a raster, then feed (and cut), then the drawer kick.</summary>
    public Task<byte[]> RenderEscPosBytesAsync(PrintJobData job)
        => Task.Run(() => EscPos(job, Render(job).Png));

    /// <summary>The ESC/POS bytes and the PNG of one rendering, for File mode.</summary>
    public Task<FileBundle> RenderFileBundleAsync(PrintJobData job)
        => Task.Run(() =>
        {
            var (png, widthMm) = Render(job);
            return new FileBundle(EscPos(job, png), png, widthMm);
        });

    private (byte[] Png, int WidthMm) Render(PrintJobData job)
    {
        if (HasBlocks(job.TemplateContent))
        {
            return (_renderer.RenderFromBlocks(job.TemplateContent, job.DataJson, job.PaperWidth),
                ReceiptRenderer.ReadPageWidthMm(job.TemplateContent, job.PaperWidth));
        }
        return (_renderer.RenderToImage(job.TemplateContent, job.DataJson, job.PaperWidth), job.PaperWidth);
    }

    /// <summary>Whether the template carries an editable block layout (else the default receipt prints).</summary>
    private static bool HasBlocks(string? templateContent)
    {
        if (string.IsNullOrWhiteSpace(templateContent)) return false;
        try
        {
            var content = JsonSerializer.Deserialize<TemplateContent>(templateContent,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return content?.Blocks.Count > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static byte[] EscPos(PrintJobData job, byte[] png)
    {
        using var ms = new MemoryStream();
        ms.Write(EscPosCommands.Initialize);
        ms.Write(EscPosRaster.FromPng(png));
        var feedLines = ReceiptRenderer.ReadFeedLinesAfter(job.TemplateContent);
        if (job.HasCutter)
        {
            ms.Write(EscPosCommands.FeedAndCut(feedLines));
        }
        else
        {
            for (var i = 0; i < feedLines; i++) ms.WriteByte(LineFeed);
        }
        if (job.HasCashDrawer) ms.Write(EscPosCommands.OpenCashDrawerPin2);
        return ms.ToArray();
    }
}

/// <summary>A picture as ESC/POS raster bit images (GS v 0), one dot per pixel, dark pixels printed.</summary>
internal static class EscPosRaster
{
    /// <summary>Rows per GS v 0 command; printers with small buffers take bands of this height.</summary>
    private const int BandRows = 255;

    public static byte[] FromPng(byte[] png)
    {
        using var decoded = SKBitmap.Decode(png) ?? throw new InvalidOperationException("The rendered receipt is not a readable picture.");
        var width = decoded.Width;
        var height = decoded.Height;

        // Flatten onto white so transparent areas print as paper.
        using var flat = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(flat))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(decoded, 0, 0);
        }
        var pixels = flat.GetPixelSpan();

        var bytesPerRow = (width + 7) / 8;
        using var ms = new MemoryStream();
        for (var top = 0; top < height; top += BandRows)
        {
            var rows = Math.Min(BandRows, height - top);
            ms.Write([0x1D, 0x76, 0x30, 0x00,
                (byte)(bytesPerRow & 0xFF), (byte)(bytesPerRow >> 8),
                (byte)(rows & 0xFF), (byte)(rows >> 8)]);
            var band = new byte[bytesPerRow * rows];
            for (var y = 0; y < rows; y++)
            {
                var row = (top + y) * width * 4;
                for (var x = 0; x < width; x++)
                {
                    var p = row + x * 4;
                    var luminance = 0.299 * pixels[p] + 0.587 * pixels[p + 1] + 0.114 * pixels[p + 2];
                    if (luminance < 128) band[y * bytesPerRow + x / 8] |= (byte)(0x80 >> (x % 8));
                }
            }
            ms.Write(band);
        }
        return ms.ToArray();
    }
}
