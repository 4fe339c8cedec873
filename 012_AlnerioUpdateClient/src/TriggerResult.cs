namespace Alnerio.Update.Client;

/// <summary>Outcome of handing a staged update to the hook-script trigger requestor (ADR-053).</summary>
public sealed record TriggerResult(TriggerStatus Status, string? RequestPath, string? Reason)
{
    /// <summary>The signed request file now waits for the hook-script to hash-verify.</summary>
    public static TriggerResult Triggered(string requestPath) => new(TriggerStatus.Triggered, requestPath, null);

    /// <summary>State could not be confirmed durable — the hook-script window (04:15–08:00)
    /// retries with the stale-impact withdrawal rule of ADR-053 §6.</summary>
    public static TriggerResult Deferred(string reason) => new(TriggerStatus.Deferred, null, reason);

    /// <summary>The window elapsed — staging removed, notice only (ADR-053).</summary>
    public static TriggerResult Aborted(string reason) => new(TriggerStatus.Aborted, null, reason);
}
