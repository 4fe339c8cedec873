namespace Alnerio.Update.Client;

/// <summary>Serialized outcome of one stage attempt (ADR-053).</summary>
public sealed record StageResult(StageStatus Status, StagedUpdate? Staged, string? Reason)
{
    /// <summary><c>true</c> only on a fully verified, staged update — the trigger's
    /// precondition (ADR-053 §5).</summary>
    public bool IsStaged => Status == StageStatus.Staged && Staged is not null;

    /// <summary>The artifact downloaded and every pin verified.</summary>
    public static StageResult Ok(StagedUpdate staged) => new(StageStatus.Staged, staged, null);

    /// <summary>Another stage is already in flight — not a failure.</summary>
    public static StageResult Busy() => new(StageStatus.Busy, null, "another stage is already in flight");

    /// <summary>Staging volume below the ADR-064 §2 floor.</summary>
    public static StageResult NoDisk(string reason) => new(StageStatus.InsufficientDisk, null, reason);

    /// <summary>The chain-of-trust pipeline refused the payload — detail stays server-side.</summary>
    public static StageResult Reject(string reason) => new(StageStatus.Rejected, null, reason);
}
