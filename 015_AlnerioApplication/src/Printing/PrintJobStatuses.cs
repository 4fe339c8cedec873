namespace Alnerio.Application.Printing;

/// <summary>The lifecycle stages of a <c>PrintJob</c> as string values.</summary>
public static class PrintJobStatuses
{
    public const string Queued = "Queued";
    public const string Sent = "Sent";
    public const string Printing = "Printing";
    public const string Completed = "Completed";
    public const string Failed = "Failed";
    public const string Dead = "Dead";

    /// <summary>
    /// Dead is left out of All, so a check against All rejects it.
    /// </summary>
    public static readonly string[] All = [Queued, Sent, Printing, Completed, Failed];

    /// <summary>The failure bucket: bundles <see cref="Failed"/> and <see cref="Dead"/> together.</summary>
    public static readonly string[] FailedLike = [Failed, Dead];
}
