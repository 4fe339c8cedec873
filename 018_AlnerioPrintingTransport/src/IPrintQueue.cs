namespace Alnerio.Printing.Transport;

/// <summary>
/// Where the transport hands a job to the operating system's print spooler. Failures are thrown as
/// <see cref="PrintQueueRefusedException"/>. <see cref="KnownPrintQueues.ForThisMachine"/> picks
/// the implementation.
/// </summary>
public interface IPrintQueue
{
    /// <summary>Spools <paramref name="bytes"/> unchanged (datatype RAW) to <paramref name="queueName"/>.</summary>
    void WriteRaw(string queueName, string documentName, byte[] bytes);

    /// <summary>Prints a PNG through the queue's driver, <paramref name="widthMm"/> wide.</summary>
    void PrintImage(string queueName, string documentName, byte[] png, int widthMm);
}
