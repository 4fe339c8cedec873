// Stand-in for the Windows Service Control Manager (replaces WindowsServiceController and
// WindowsProcessProbe, which only exist on Windows). The "service" is a real child process:
// health_app.py, started with the install directory, serving /health on the configured port
// with the version found in that install tree. Stop kills it; its state and pid are read from
// the live process. UpdaterServiceRecord stands in for the manager's record of the updater
// service itself (AlnerioUpdater), which the server asks for before it hands an update over.
using System.Diagnostics;
using Alnerio.Updater.ServiceControl;
using Microsoft.Extensions.Hosting;

namespace ServiceControlStandIn;

public sealed class ChildProcessServiceController : IServiceController, IDisposable
{
    private readonly string _installDir;
    private readonly int _port;
    private readonly object _gate = new();
    private Process? _process;
    private bool _stopIssued;

    public ChildProcessServiceController(string installDir, string healthUrl)
    {
        _installDir = Path.GetFullPath(installDir);
        _port = new Uri(healthUrl).Port;
    }

    public ServiceSnapshot Query()
    {
        lock (_gate)
        {
            if (_process is null || _process.HasExited)
                return new ServiceSnapshot(ServiceRunState.Stopped, null);
            return new ServiceSnapshot(_stopIssued ? ServiceRunState.StopPending : ServiceRunState.Running, _process.Id);
        }
    }

    public void IssueStop()
    {
        lock (_gate)
        {
            if (_process is null || _process.HasExited)
                throw new InvalidOperationException("the service is not running");
            _stopIssued = true;
            _process.Kill(entireProcessTree: true);
        }
    }

    public void IssueStart()
    {
        lock (_gate)
        {
            if (_process is { HasExited: false })
                throw new InvalidOperationException("the service is already running");
            _process?.Dispose();
            var script = Path.Combine(AppContext.BaseDirectory, "health_app.py");
            var start = new ProcessStartInfo("python3") { UseShellExecute = false, WorkingDirectory = _installDir };
            start.ArgumentList.Add(script);
            start.ArgumentList.Add(_installDir);
            start.ArgumentList.Add(_port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _process = Process.Start(start) ?? throw new InvalidOperationException("could not start the service process");
            _stopIssued = false;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_process is { HasExited: false })
                _process.Kill(entireProcessTree: true);
            _process?.Dispose();
            _process = null;
        }
    }
}

/// <summary>Stand-in process probe: asks the local process table whether a pid is still alive.</summary>
public sealed class ChildProcessProbe : IProcessProbe
{
    public bool IsAlive(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}

/// <summary>
/// The updater service's status as the stand-in manager knows it: StandInHost's updater marks
/// itself running from its start to its stop in a file holding its process id, under
/// ALNERIO_SERVICE_CONTROL_DIR (default: &lt;temp&gt;/alnerio-service-control).
/// </summary>
public sealed class UpdaterServiceRecord : IHostedService
{
    public const string RootVariable = "ALNERIO_SERVICE_CONTROL_DIR";

    private static string RecordPath => Path.Combine(Environment.GetEnvironmentVariable(RootVariable) is { Length: > 0 } root
        ? root : Path.Combine(Path.GetTempPath(), "alnerio-service-control"), "AlnerioUpdater.pid");

    /// <summary>True while a recorded updater process is alive.</summary>
    public static bool IsRunning()
    {
        try { return int.TryParse(File.ReadAllText(RecordPath), out var pid) && new ChildProcessProbe().IsAlive(pid); }
        catch (IOException) { return false; }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RecordPath)!);
        File.WriteAllText(RecordPath, Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        File.Delete(RecordPath);
        return Task.CompletedTask;
    }
}
