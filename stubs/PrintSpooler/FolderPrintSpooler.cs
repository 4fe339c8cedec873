// Stand-in for the Windows print spooler (winspool) and the printers behind its queues, which
// machines other than Windows lack. Each queue is a sub-folder of a root folder; a job handed to
// a queue lands there as a file holding exactly the bytes the printer would have received, so
// tests and the host can read them back. The root comes from ALNERIO_PRINT_SPOOLER_DIR
// (default: <temp>/alnerio-print-spooler); a queue exists when its folder exists, and the queues
// listed to printer discovery (the spooler's EnumPrinters) are the root's sub-folders.
// Outcomes are the spooler's own error numbers, so the transport maps both the same way.
namespace PrintSpooler;

public sealed class FolderPrintSpooler
{
    /// <summary>The environment variable that names the root folder of the queues.</summary>
    public const string RootVariable = "ALNERIO_PRINT_SPOOLER_DIR";

    /// <summary>Win32 ERROR_SUCCESS.</summary>
    public const int Success = 0;

    /// <summary>Win32 ERROR_INVALID_PRINTER_NAME: no queue of that name.</summary>
    public const int InvalidPrinterName = 1801;

    private static int _sequence;

    public FolderPrintSpooler(string root)
    {
        Root = root;
    }

    public string Root { get; }

    public static FolderPrintSpooler FromEnvironment()
    {
        var root = Environment.GetEnvironmentVariable(RootVariable);
        return new FolderPrintSpooler(string.IsNullOrWhiteSpace(root)
            ? Path.Combine(Path.GetTempPath(), "alnerio-print-spooler")
            : root);
    }

    /// <summary>
    /// Spools one job to <paramref name="queueName"/>: the bytes land in the queue's folder as one
    /// file, named by arrival time and sequence, with <paramref name="extension"/>.
    /// Returns a Win32 error number (0 when spooled).
    /// </summary>
    public int Spool(string queueName, string extension, byte[] data)
    {
        var folder = QueueFolder(queueName);
        if (folder is null) return InvalidPrinterName;

        var name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _sequence):D6}{extension}";
        File.WriteAllBytes(Path.Combine(folder, name), data);
        return Success;
    }

    /// <summary>The jobs a queue has received, oldest first.</summary>
    public IReadOnlyList<string> Jobs(string queueName)
    {
        var folder = QueueFolder(queueName);
        return folder is null
            ? Array.Empty<string>()
            : Directory.GetFiles(folder).OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList();
    }

    /// <summary>The queues there are (the root's sub-folders), by name.</summary>
    public IReadOnlyList<string> Queues()
        => Directory.Exists(Root)
            ? Directory.GetDirectories(Root).Select(f => Path.GetFileName(f)).Order(StringComparer.Ordinal).ToList()
            : Array.Empty<string>();

    private string? QueueFolder(string queueName)
    {
        if (string.IsNullOrWhiteSpace(queueName) || queueName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || queueName is "." or "..")
            return null;
        var folder = Path.Combine(Root, queueName);
        return Directory.Exists(folder) ? folder : null;
    }
}
