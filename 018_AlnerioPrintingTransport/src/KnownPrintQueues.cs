using PrintSpooler;

namespace Alnerio.Printing.Transport;

/// <summary>The print queues of this machine.</summary>
public static class KnownPrintQueues
{
    /// <summary>
    /// The Windows spooler on Windows; elsewhere, where there is none, the folder spooler stand-in
    /// (queues are folders under ALNERIO_PRINT_SPOOLER_DIR).
    /// </summary>
    public static IPrintQueue ForThisMachine()
        => OperatingSystem.IsWindows()
            ? new WindowsPrintQueue()
            : new FolderPrintQueue(FolderPrintSpooler.FromEnvironment());
}

/// <summary>Hands jobs to the folder spooler stand-in (stubs/PrintSpooler).</summary>
public sealed class FolderPrintQueue : IPrintQueue
{
    private readonly FolderPrintSpooler _spooler;

    public FolderPrintQueue(FolderPrintSpooler spooler)
    {
        _spooler = spooler;
    }

    public void WriteRaw(string queueName, string documentName, byte[] bytes)
        => Check(_spooler.Spool(queueName, ".bin", bytes), queueName);

    public void PrintImage(string queueName, string documentName, byte[] png, int widthMm)
        => Check(_spooler.Spool(queueName, $".{widthMm}mm.png", png), queueName);

    private static void Check(int error, string queueName)
    {
        if (error != FolderPrintSpooler.Success)
            throw PrintQueueRefusedException.FromSpoolerError(error, queueName);
    }
}
