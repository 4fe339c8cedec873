namespace Alnerio.Printing.Transport;

/// <summary>A print target refused the job; <see cref="Code"/> says why.</summary>
public sealed class PrintQueueRefusedException : Exception
{
    /// <summary>No queue of that name on this computer.</summary>
    public const string QueueNotFound = "PRINTER_QUEUE_NOT_FOUND";

    /// <summary>The queue's driver takes no RAW data (print it in Driver mode).</summary>
    public const string RawRefused = "PRINTER_RAW_REFUSED";

    /// <summary>The target is a queue shared from another computer.</summary>
    public const string NetworkTargetRefused = "PRINTER_NETWORK_TARGET_REFUSED";

    /// <summary>A File-mode target that is not one folder name.</summary>
    public const string FileTargetInvalid = "PRINTER_FILE_TARGET_INVALID";

    /// <summary>No target given.</summary>
    public const string NoTarget = "NO_TARGET";

    /// <summary>The spooler failed the job for another reason.</summary>
    public const string SpoolerError = "PRINTER_SPOOLER_ERROR";

    public PrintQueueRefusedException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }

    /// <summary>Maps a spooler (Win32) error number of a job sent to <paramref name="queue"/>.</summary>
    internal static PrintQueueRefusedException FromSpoolerError(int error, string queue) => error switch
    {
        1801 => new(QueueNotFound, $"No printer queue named '{queue}' on this computer."),
        1804 => new(RawRefused, $"The queue '{queue}' does not accept RAW data; print it in Driver mode."),
        _ => new(SpoolerError, $"The spooler refused the job for '{queue}' (error {error})."),
    };
}
