using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Alnerio.Updater.ServiceControl;

/// <summary>
/// <see cref="IServiceController"/> over the Windows Service Control Manager for one named
/// service. The process id comes from <c>QueryServiceStatusEx</c>, which the managed
/// <see cref="ServiceController"/> does not expose.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsServiceController : IServiceController
{
    private readonly string _serviceName;

    public WindowsServiceController(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        _serviceName = serviceName;
    }

    public ServiceSnapshot Query()
    {
        using var controller = new ServiceController(_serviceName);
        ServiceControllerStatus status;
        try
        {
            status = controller.Status;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is Win32Exception { NativeErrorCode: ErrorServiceDoesNotExist })
        {
            return new ServiceSnapshot(ServiceRunState.NotInstalled, null);
        }

        var state = status switch
        {
            ServiceControllerStatus.Stopped => ServiceRunState.Stopped,
            ServiceControllerStatus.StartPending => ServiceRunState.StartPending,
            ServiceControllerStatus.StopPending => ServiceRunState.StopPending,
            ServiceControllerStatus.Running => ServiceRunState.Running,
            _ => ServiceRunState.Paused, // Paused, PausePending, ContinuePending
        };
        return new ServiceSnapshot(state, QueryProcessId(controller));
    }

    public void IssueStop()
    {
        using var controller = new ServiceController(_serviceName);
        controller.Stop();
    }

    public void IssueStart()
    {
        using var controller = new ServiceController(_serviceName);
        controller.Start();
    }

    private const int ErrorServiceDoesNotExist = 1060;
    private const int ScStatusProcessInfo = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public int ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint, ProcessId, ServiceFlags;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(SafeHandle service, int infoLevel, out ServiceStatusProcess buffer, int bufferSize, out int bytesNeeded);

    /// <summary>The service's process id, or null when it has none (stopped) or it cannot be read.</summary>
    private static int? QueryProcessId(ServiceController controller)
    {
        try
        {
            if (!QueryServiceStatusEx(controller.ServiceHandle, ScStatusProcessInfo, out var info, Marshal.SizeOf<ServiceStatusProcess>(), out _))
                return null;
            return info.ProcessId == 0 ? null : info.ProcessId;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
