/*
 * Runs printer work in-process as the device host with id "server", on top of PrinterService.
 * EnumerateAsync lists the installed print queues: the Windows spooler on Windows, and the folder
 * spooler's queues on other systems. TestAsync and ExecuteAsync send test tickets, drawer pulses,
 * raw ESC/POS jobs, PNG driver prints or file dumps. Neither method lets an exception escape. Each
 * failure becomes a result object that carries a code, a message and the milliseconds elapsed
 * since the call began.
 */
using Alnerio.Devices.Abstractions;
using Alnerio.Printing.Transport;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Sqlite.Devices;

public sealed class EmbeddedDeviceHost : IDeviceHost
{
    private readonly PrinterService _printerService;
    private readonly ILogger<EmbeddedDeviceHost> _logger;

    public EmbeddedDeviceHost(PrinterService printerService, ILogger<EmbeddedDeviceHost> logger)
    {
        _printerService = printerService;
        _logger = logger;
    }

    /// <summary>
    /// The id is a fixed constant, and the registrar passes it to Unregister on shutdown, so it
    /// must stay stable for the whole process lifetime.
    /// </summary>
    public string HostId => "server";

    /// <summary>
    /// The cancellation token is not observed; both branches finish synchronously and return an
    /// already completed task.
    /// </summary>
    public Task<System.Collections.Generic.IReadOnlyList<DiscoveredDevice>> EnumerateAsync(CancellationToken ct)
    {
        // Probe the OS installed printer queues. Non-Windows hosts have no Windows spooler; they
        // list the queues of the folder spooler stand-in that KnownPrintQueues prints to.
        if (OperatingSystem.IsWindows())
        {
            return Task.FromResult(Alnerio.Printing.Transport.Discovery.WindowsDeviceDiscoverer.Enumerate());
        }
        var spooler = PrintSpooler.FolderPrintSpooler.FromEnvironment();
        // Each folder queue is reported as a UsbPort device named after the queue, with reachable
        // set to "true" without any probe. For example, root "spool" and queue "receipt" give port
        // Path.Combine("spool","receipt").
        return Task.FromResult<System.Collections.Generic.IReadOnlyList<DiscoveredDevice>>(spooler.Queues()
            .Select(queue => new DiscoveredDevice("Printer", DeviceConnectionKind.UsbPort, queue, null, null,
                new Dictionary<string, string> { ["port"] = Path.Combine(spooler.Root, queue), ["driver"] = "", ["reachable"] = "true" }))
            .ToList());
    }

    public async Task<DeviceTestResult> TestAsync(DeviceTestRequest req, CancellationToken ct)
    {
        // The stopwatch starts before the try block, so failure results also report the time
        // spent.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // File print mode has its own target path stuffed in the
            // ConnectionTarget slot — short-circuit before the standard
            // USB/ConnectionTarget validation runs.
            if (string.Equals(req.PrintMode, "File", System.StringComparison.OrdinalIgnoreCase))
            {
                // File mode skips the connection-kind and empty-target checks entirely. The
                // PrintMode comparison ignores case, but the action names must match exactly, so
                // "testprint" falls through to UNKNOWN_ACTION.
                var filePayload = req.Action switch
                {
                    "TestPrint" => BuildTestPrintBytes(),
                    "DrawerPulse" => EscPosCommands.OpenCashDrawerPin2,
                    _ => null,
                };
                if (filePayload is null)
                    return new DeviceTestResult(false, (int)sw.ElapsedMilliseconds, "UNKNOWN_ACTION",
                        $"Unknown test action '{req.Action}'. Expected 'TestPrint' or 'DrawerPulse'.");

                // No PNG is passed, and 80 fills the paper-width argument, which matches the width
                // the other test paths use.
                await _printerService.SaveToFileAsync(filePayload, null, 80, req.ConnectionTarget);
                return new DeviceTestResult(true, (int)sw.ElapsedMilliseconds);
            }

            // The connection kind is checked before the target, so a non-UsbPort request with an
            // empty target reports UNSUPPORTED_CONNECTION, not NO_TARGET.
            if (req.Connection != DeviceConnectionKind.UsbPort)
            {
                return new DeviceTestResult(false, (int)sw.ElapsedMilliseconds, "UNSUPPORTED_CONNECTION",
                    $"EmbeddedDeviceHost only supports UsbPort; got {req.Connection}");
            }
            if (string.IsNullOrWhiteSpace(req.ConnectionTarget))
            {
                return new DeviceTestResult(false, (int)sw.ElapsedMilliseconds, "NO_TARGET",
                    "Printer has no ConnectionTarget configured");
            }

            switch (req.Action)
            {
                case "TestPrint":
                    // Only PrintMode "Driver" (any case) sends a rendered PNG. Any other value,
                    // including null, sends the raw ESC/POS test ticket.
                    if (string.Equals(req.PrintMode, "Driver", System.StringComparison.OrdinalIgnoreCase))
                        await _printerService.PrintImageAsync(req.ConnectionTarget!, BuildTestPrintImage(), 80);
                    else
                        await _printerService.PrintRawAsync(req.ConnectionTarget!, BuildTestPrintBytes());
                    break;
                case "DrawerPulse":
                    await _printerService.PrintRawAsync(req.ConnectionTarget!, EscPosCommands.OpenCashDrawerPin2);
                    break;
                default:
                    return new DeviceTestResult(false, (int)sw.ElapsedMilliseconds, "UNKNOWN_ACTION",
                        $"Unknown test action '{req.Action}'. Expected 'TestPrint' or 'DrawerPulse'.");
            }
            return new DeviceTestResult(true, (int)sw.ElapsedMilliseconds);
        }
        catch (PrintQueueRefusedException ex)
        {
            // A refused queue keeps its own error code. Any other exception uses its type name as
            // the code, so an IOException is reported as code "IOException".
            return new DeviceTestResult(false, (int)sw.ElapsedMilliseconds, ex.Code, ex.Message);
        }
        catch (Exception ex)
        {
            return new DeviceTestResult(false, (int)sw.ElapsedMilliseconds, ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// Renders the test ticket text into a 384x140 bitmap and returns it
    /// encoded as PNG.
    /// </summary>
    private static byte[] BuildTestPrintImage()
    {
        // At 384 pixels wide, the four text baselines fall at 28 + i*30, which is 28, 58, 88 and
        // 118. All of them fit within the 140-pixel height, and each line starts 8 pixels from the
        // left edge. Antialiasing is off, so every glyph pixel is pure black on white.
        const int width = 384;
        const int height = 140;
        using var bitmap = new SkiaSharp.SKBitmap(width, height);
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            canvas.Clear(SkiaSharp.SKColors.White);
            using var font = new SkiaSharp.SKFont(SkiaSharp.SKTypeface.Default, 22f);
            using var paint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Black, IsAntialias = false };
            var lines = new[] { "Alnerio POS", "Device Test Print", "If you can read this,", "the printer is reachable." };
            for (var i = 0; i < lines.Length; i++)
                canvas.DrawText(lines[i], 8, 28 + i * 30, font, paint);
        }
        using var image = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return image.ToArray();
    }

    /// <summary>
    /// The ticket is sent as Initialize, then ASCII text ending in three blank lines, then
    /// FeedAndCut(3). ASCII encoding would turn any non-ASCII character into '?', so the text must
    /// stay plain ASCII.
    /// </summary>
    private static byte[] BuildTestPrintBytes()
    {
        using var ms = new MemoryStream();
        ms.Write(EscPosCommands.Initialize);
        var text = "Alnerio POS\nDevice Test Print\n----------------\nIf you can read this,\nthe printer is reachable.\n\n\n";
        var bytes = System.Text.Encoding.ASCII.GetBytes(text);
        ms.Write(bytes);
        ms.Write(EscPosCommands.FeedAndCut(3));
        return ms.ToArray();
    }

    public async Task<DeviceExecuteResult> ExecuteAsync(DeviceCommand cmd, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            switch (cmd)
            {
                // The drawer pulse is sent as a second raw write. If that write fails, the whole
                // command reports failure even though the receipt bytes were already sent, unlike
                // the driver path below.
                case PrintJobCommand p:
                    // PrinterService.PrintRawAsync does the OS print queue write.
                    // Only the UsbPort connection is supported here; other
                    // connection kinds throw.
                    EnsureUsbPort(p.Connection);
                    await _printerService.PrintRawAsync(p.ConnectionTarget!, p.EscPosBytes);
                    if (p.OpenDrawerAfter)
                    {
                        await _printerService.PrintRawAsync(p.ConnectionTarget!, EscPosCommands.OpenCashDrawerPin2);
                    }
                    break;
                case DrawerPulseCommand d:
                    EnsureUsbPort(d.Connection);
                    await _printerService.PrintRawAsync(d.ConnectionTarget!, EscPosCommands.OpenCashDrawerPin2);
                    break;
                // Unlike PrintJobCommand and DrawerPulseCommand, this path checks the target
                // explicitly and returns NO_TARGET instead of passing an empty target to
                // PrinterService.
                case DriverPrintCommand dp:
                    EnsureUsbPort(dp.Connection);
                    if (string.IsNullOrWhiteSpace(dp.ConnectionTarget))
                        return new DeviceExecuteResult(false, (int)sw.ElapsedMilliseconds, "NO_TARGET",
                            "Printer has no ConnectionTarget configured");
                    await _printerService.PrintImageAsync(dp.ConnectionTarget, dp.PngBytes, dp.PaperWidthMm);
                    if (dp.OpenDrawerAfter)
                    {
                        // Kick the drawer via RAW right after the image.
                        try
                        {
                            // A failed drawer kick is only logged, so the result stays a success
                            // once the image has printed.
                            await _printerService.PrintRawAsync(dp.ConnectionTarget, EscPosCommands.OpenCashDrawerPin2);
                        }
                        catch (Exception ex)
                        {
                            // Some queues refuse RAW writes.
                            // Log and move on — the receipt still printed.
                            _logger.LogWarning(ex, "Cash drawer kick failed on '{Target}' (the queue may not accept RAW)",
                                dp.ConnectionTarget);
                        }
                    }
                    break;
                // No EnsureUsbPort check is made here, so a file dump works with any connection
                // kind.
                case FileSaveCommand f:
                    // Diagnostic path: dump the rendered bytes to the configured
                    // file.
                    await _printerService.SaveToFileAsync(f.EscPosBytes, f.PngBytes, f.PaperWidthMm, f.ConnectionTarget);
                    break;
                default:
                    // The outer catch turns this exception into a failed result with code
                    // "NotSupportedException", not an exception for the caller.
                    throw new NotSupportedException(
                        $"Phase 0 EmbeddedDeviceHost does not implement command type {cmd.GetType().Name}");
            }
            return new DeviceExecuteResult(true, (int)sw.ElapsedMilliseconds);
        }
        catch (PrintQueueRefusedException ex)
        {
            return new DeviceExecuteResult(false, (int)sw.ElapsedMilliseconds, ex.Code, ex.Message);
        }
        catch (Exception ex)
        {
            return new DeviceExecuteResult(false, (int)sw.ElapsedMilliseconds, ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// Every dispatch path except file dumps calls this check first. When it throws, the catch in
    /// ExecuteAsync reports code "NotSupportedException" with this message.
    /// </summary>
    private static void EnsureUsbPort(DeviceConnectionKind kind)
    {
        if (kind != DeviceConnectionKind.UsbPort)
        {
            throw new NotSupportedException(
                $"EmbeddedDeviceHost (Phase 0) only supports {DeviceConnectionKind.UsbPort}; got {kind}. " +
                $"Network/serial dispatch is a Phase 2 feature.");
        }
    }
}
