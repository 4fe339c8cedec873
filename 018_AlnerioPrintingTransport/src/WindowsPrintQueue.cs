/*
 * Implements IPrintQueue on the Windows spooler in two ways. WriteRaw opens the named queue
 * through winspool P/Invoke and sends the bytes as one RAW document with one page. PrintImage
 * decodes the PNG and prints it through the queue's driver with System.Drawing.Printing, on a
 * paper size made to fit the picture. Each spooler failure becomes a PrintQueueRefusedException
 * through FromSpoolerError, using the Win32 error read right after the call that failed. WinSpool
 * holds the native declarations and structures that both this class and the device discoverer use.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Alnerio.Printing.Transport;

/// <summary>The Windows print spooler: RAW jobs through winspool, pictures through the driver (GDI).</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPrintQueue : IPrintQueue
{
    public void WriteRaw(string queueName, string documentName, byte[] bytes)
    {
        // An unknown queue name fails here, and its error number maps through FromSpoolerError, so
        // 1801 becomes QueueNotFound.
        if (!WinSpool.OpenPrinter(queueName, out var handle, IntPtr.Zero))
            throw PrintQueueRefusedException.FromSpoolerError(Marshal.GetLastWin32Error(), queueName);
        try
        {
            var doc = new WinSpool.DocInfo1 { DocName = documentName, DataType = "RAW" };
            // StartDocPrinter returns a job id, or zero on failure.
            if (WinSpool.StartDocPrinter(handle, 1, ref doc) == 0)
                throw PrintQueueRefusedException.FromSpoolerError(Marshal.GetLastWin32Error(), queueName);
            // The nested try blocks pair each cleanup with its own start. EndDocPrinter runs only
            // once a document has started, and ClosePrinter runs once the handle is open.
            try
            {
                if (!WinSpool.StartPagePrinter(handle))
                    throw PrintQueueRefusedException.FromSpoolerError(Marshal.GetLastWin32Error(), queueName);
                var ok = WinSpool.WritePrinter(handle, bytes, bytes.Length, out var written);
                // The last error is read before EndPagePrinter, which could overwrite it. A short
                // write is treated as a failure even when the call returned true; the error number
                // may then be 0, which maps to SpoolerError.
                var error = Marshal.GetLastWin32Error();
                WinSpool.EndPagePrinter(handle);
                if (!ok || written != bytes.Length)
                    throw PrintQueueRefusedException.FromSpoolerError(error, queueName);
            }
            finally
            {
                WinSpool.EndDocPrinter(handle);
            }
        }
        finally
        {
            WinSpool.ClosePrinter(handle);
        }
    }

    public void PrintImage(string queueName, string documentName, byte[] png, int widthMm)
    {
        using var stream = new MemoryStream(png);
        // GDI+ needs the source stream open for the life of an Image, so both stay alive until the
        // method returns.
        using var image = Image.FromStream(stream);

        using var document = new PrintDocument { DocumentName = documentName };
        document.PrinterSettings.PrinterName = queueName;
        // A name that matches no installed printer makes IsValid false. That case is reported as
        // 1801, so it maps to QueueNotFound just like the RAW path.
        if (!document.PrinterSettings.IsValid)
            throw PrintQueueRefusedException.FromSpoolerError(1801, queueName);

        // Page units are hundredths of an inch; the picture fills the paper width.
        var width = (int)Math.Round(widthMm / 25.4 * 100);
        // For example, 80 mm gives round(314.96) = 315 hundredths of an inch. A 576×1200 pixel PNG
        // then gets a height of ceil(315×1200/576) = ceil(656.25) = 657.
        var height = (int)Math.Ceiling((double)width * image.Height / image.Width);
        document.DefaultPageSettings.PaperSize = new PaperSize("Receipt", width, height);
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // With zero margins and OriginAtMargins, drawing at (0,0) starts at the page corner rather
        // than at the printer's printable-area offset.
        document.OriginAtMargins = true;
        document.PrintPage += (_, e) =>
        {
            e.Graphics!.DrawImage(image, new Rectangle(0, 0, width, height));
            // Only one page is printed: the whole picture is drawn once, stretched into the
            // rectangle sized to the paper.
            e.HasMorePages = false;
        };
        // Print raises PrintPage before it returns, so the image is still open while it is drawn.
        document.Print();
    }
}

[SupportedOSPlatform("windows")]
internal static class WinSpool
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DocInfo1
    {
        public string DocName;
        public string? OutputFile;
        public string DataType;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read the native error code after the call. The W
    /// entry points take UTF-16 names.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int StartDocPrinter(IntPtr printer, int level, ref DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    /// <summary>
    /// Level 2 asks for PRINTER_INFO_2 records. needed is the buffer size in bytes, and returned is
    /// the number of records.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int size, out int needed, out int returned);

    public const int PrinterEnumLocal = 0x2;
    public const int PrinterStatusOffline = 0x80;

    /// <summary>
    /// The field order and types follow PRINTER_INFO_2W. Marshal.SizeOf of this struct is the
    /// stride the discoverer steps by between records, so fields must not be added, removed or
    /// reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PrinterInfo2
    {
        public string? ServerName;
        public string PrinterName;
        public string? ShareName;
        public string? PortName;
        public string? DriverName;
        public string? Comment;
        public string? Location;
        public IntPtr DevMode;
        public string? SepFile;
        public string? PrintProcessor;
        public string? DataType;
        public string? Parameters;
        public IntPtr SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }
}
