using Microsoft.Extensions.Logging;

namespace Alnerio.Printing.Transport;

/// <summary>
/// Sends print jobs to this machine's printer queues: ESC/POS bytes RAW, a rendered picture through
/// the driver, or both saved as files under the output root. A refused target throws
/// <see cref="PrintQueueRefusedException"/> with its code.
/// </summary>
public sealed class PrinterService
{
    private const string DocumentName = "Alnerio receipt";

    private readonly ILogger<PrinterService> _logger;
    private readonly string _outputRoot;
    private readonly IPrintQueue _queue;

    public PrinterService(ILogger<PrinterService> logger, string outputRoot, IPrintQueue queue)
    {
        _logger = logger;
        _outputRoot = outputRoot;
        _queue = queue;
    }

    /// <summary>Writes <paramref name="bytes"/> unchanged to the queue <paramref name="target"/>.</summary>
    public async Task PrintRawAsync(string target, byte[] bytes)
    {
        CheckQueueTarget(target);
        await Task.Run(() => _queue.WriteRaw(target, DocumentName, bytes));
        _logger.LogInformation("Sent {Bytes} raw bytes to printer queue '{Queue}'", bytes.Length, target);
    }

    /// <summary>Prints a PNG through the driver of the queue <paramref name="target"/>, <paramref name="widthMm"/> wide.</summary>
    public async Task PrintImageAsync(string target, byte[] png, int widthMm)
    {
        CheckQueueTarget(target);
        await Task.Run(() => _queue.PrintImage(target, DocumentName, png, widthMm));
        _logger.LogInformation("Printed a {Width} mm image through the driver of '{Queue}'", widthMm, target);
    }

    /// <summary>
    /// Saves the ESC/POS bytes and/or the PNG as files in the folder <paramref name="target"/> under
    /// the output root (the root itself when no target is given).
    /// </summary>
    public async Task SaveToFileAsync(byte[]? escPos, byte[]? png, int widthMm, string? target)
    {
        if (!string.IsNullOrWhiteSpace(target) && !FileOutputFolder.IsValidTarget(target))
            throw new PrintQueueRefusedException(PrintQueueRefusedException.FileTargetInvalid,
                $"'{target}' is not a folder name.");

        var folder = string.IsNullOrWhiteSpace(target) ? _outputRoot : Path.Combine(_outputRoot, target);
        Directory.CreateDirectory(folder);
        var stem = Path.Combine(folder, $"receipt-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}"[..40]);

        if (escPos is not null) await File.WriteAllBytesAsync(stem + ".escpos.bin", escPos);
        if (png is not null) await File.WriteAllBytesAsync($"{stem}.{widthMm}mm.png", png);
        _logger.LogInformation("Saved print output to {Folder}", folder);
    }

    private static void CheckQueueTarget(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
            throw new PrintQueueRefusedException(PrintQueueRefusedException.NoTarget, "Printer has no ConnectionTarget configured");
        if (PrintQueueNames.IsNetworkPath(target))
            throw new PrintQueueRefusedException(PrintQueueRefusedException.NetworkTargetRefused,
                $"'{target}' is a network share; print to the queue on the computer the printer is attached to.");
    }
}
