using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Sqlite.Backup;

/// <summary>
/// Triggers a process restart so services pick up a restored database file.
/// Exits non-zero AFTER the restore request response has flushed (delay), so the
/// Windows service's failure-recovery action restarts the process. A graceful exit
/// (Environment.Exit(0)) is NOT restarted by SCM failure-actions, so a distinct
/// non-zero code is required.
/// </summary>
public sealed class ProcessExitRestarter : Alnerio.Application.Backup.IServerRestarter
{
    /// <summary>
    /// Must be non-zero: a zero exit is not treated as a failure, so service recovery would not
    /// restart the process.
    /// </summary>
    private const int RestartExitCode = 10;
    private readonly ILogger<ProcessExitRestarter> _log;

    public ProcessExitRestarter(ILogger<ProcessExitRestarter> logger) { _log = logger; }

    public void RequestRestart()
    {
        _log.LogWarning("Restart requested (restore staged); exiting {Code} to trigger SCM recovery restart.", RestartExitCode);
        // Give the HTTP 202 time to flush before the process goes away.
        _ = Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(1.5)); Environment.Exit(RestartExitCode); });
    }
}
