namespace Alnerio.Application.Telemetry;

/// <summary>
/// Stable identity of this installation as seen by the usage-telemetry subsystem: the random
/// instance id minted once on first database use, the build, the host OS and the vertical.
/// Lives in the application layer so the scheduler and recorder need no dependency on the
/// Server project that supplies the implementation.
/// </summary>
public interface ITelemetryContext
{
    /// <summary>Random per-database identifier; never persisted in an exported payload.</summary>
    string InstanceId { get; }
    /// <summary>
    /// These three describe the build and host environment, unlike InstanceId, which is random for
    /// each database. Even so, they are still read through this contract so the recorder never
    /// needs the Server project.
    /// </summary>
    string AppVersion { get; }
    string Os { get; }
    string Vertical { get; }
}
