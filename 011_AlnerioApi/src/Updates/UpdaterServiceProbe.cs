using System.ServiceProcess;
using Microsoft.Extensions.Logging;

namespace Alnerio.Api.Updates;

/// <summary>
/// Read-only probe of the product's Windows updater service (UpdateExecutionGate.Evaluate's
/// updaterServiceRunning input, 0.5.6.9). Kept integration-testable without a live service.
/// </summary>
public static class UpdaterServiceProbe
{
    /// <summary>The product's Windows updater service name.</summary>
    public const string ServiceName = "AlnerioUpdater";

    /// <summary>One-shot latch for the first-failure warning (avoid per-poll log spam).</summary>
    private static int _failureLogged;

    /// <summary>
    /// True if the service is installed and running; false if not installed/stopped; null only
    /// when the question cannot be asked at all (access denied, SCM unreachable), which is logged
    /// loudly once. Off Windows the service-control stand-in (stubs/ServiceControl) answers.
    /// </summary>
    public static bool? IsRunning(ILogger? logger = null)
    {
        if (!OperatingSystem.IsWindows()) return ServiceControlStandIn.UpdaterServiceRecord.IsRunning();
        try
        {
            using var controller = new ServiceController(ServiceName);
            // Only Running counts; StartPending, Paused and every other status report false.
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch (Exception ex)
        {
            // Exchange sets the latch atomically, so concurrent first failures still log once; a
            // failure with no logger also uses up the latch.
            if (Interlocked.Exchange(ref _failureLogged, 1) == 0 && logger is not null)
                logger.LogWarning(
                    "Cannot query the {Service} service ({ExceptionType}: {Reason}); " +
                    "treating the update executor as unavailable (logged once)",
                    ServiceName, ex.GetType().Name, ex.Message);
            // Every query failure returns null, including a missing service if the controller
            // throws for it.
            return null;
        }
    }
}
