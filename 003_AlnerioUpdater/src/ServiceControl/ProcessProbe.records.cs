namespace Alnerio.Updater.ServiceControl;

/// <summary>
/// Observable service state + process id.
/// </summary>
public sealed record ServiceSnapshot(ServiceRunState State, int? ProcessId);

/// <summary>Stop-wait result. <c>Stopped=false</c> with reason is a failure signal; never thrown.</summary>
/// <param name="PidVerified">True iff the reported PID was verified; the caller MUST not trust <see cref="Pid" /> when this is false.</param>
/// <param name="Pid">PID that was observed before stopping, or null if none was available.</param>
public sealed record StopOutcome(bool Stopped, bool PidVerified, int? Pid, string? Reason)
{
    /// <summary>Typed success result with optional PID.</summary>
    public static StopOutcome Success(bool pidVerified, int? pid) => new(true, pidVerified, pid, Reason: null);

    /// <summary>Typed failure — not verified, carries the reason.</summary>
    public static StopOutcome Failure(string reason, int? pid = null) => new(false, false, pid, reason);
}

/// <summary>
/// Typed result of a service start.
/// </summary>
/// <param name="Running">True iff the start succeeded.</param>
/// <param name="Pid">PID of the started service, or null if unknown.</param>
/// <param name="Reason">Human-readable reason when <see cref="Running"/> is false.</param>
public sealed record StartOutcome(bool Running, int? Pid, string? Reason)
{
    /// <summary>Typed success with optional PID.</summary>
    public static StartOutcome Success(int? pid) => new(true, pid, Reason: null);

    /// <summary>Typed failure with reason and no PID.</summary>
    public static StartOutcome Failure(string reason) => new(false, null, reason);
}
