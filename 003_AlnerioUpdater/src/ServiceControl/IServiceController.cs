namespace Alnerio.Updater.ServiceControl;

/// <summary>Discriminates a live-process identity match from staleness.</summary>
public interface IProcessProbe
{
    /// <summary>True iff a process with this id is currently alive.</summary>
    bool IsAlive(int processId);
}

/// <summary>
/// The control surface that sits between the updater and the
/// main service's Windows Service Control Manager.
/// </summary>
public interface IServiceController
{
    /// <summary>Reads the service's current status.</summary>
    ServiceSnapshot Query();

    /// <summary>
    /// Issues a stop control request; completion is observed via
    /// <see cref="Query"/> polling (STOP_PENDING is not terminal).
    /// </summary>
    void IssueStop();

    /// <summary>Issues a start control request.</summary>
    void IssueStart();
}

/// <summary>The SCM's view of the main service.</summary>
public enum ServiceRunState
{
    /// <summary>The service is not registered on this host at all.</summary>
    NotInstalled,

    /// <summary>Registered and fully stopped.</summary>
    Stopped,

    /// <summary>Starting (non-terminal).</summary>
    StartPending,

    /// <summary>Stopping (non-terminal).</summary>
    StopPending,

    /// <summary>Running.</summary>
    Running,

    /// <summary>Paused.</summary>
    Paused
}
