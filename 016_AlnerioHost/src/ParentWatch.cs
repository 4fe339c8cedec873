using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Host;

/// <summary>
/// Stops the host when the process that started it (the handshake's parentPid) exits, so a
/// closed till app leaves no print host behind.
/// </summary>
public sealed class ParentWatch : BackgroundService
{
    private readonly HostHandshake _handshake;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<ParentWatch> _log;

    public ParentWatch(HostHandshake handshake, IHostApplicationLifetime lifetime, ILogger<ParentWatch> logger)
    {
        _handshake = handshake;
        _lifetime = lifetime;
        _log = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // A parent that is already gone throws here, and is treated the same as one that exits.
            using var parent = Process.GetProcessById(_handshake.ParentPid);
            await parent.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (ArgumentException)
        {
        }

        _log.LogInformation("Parent process {ParentPid} exited; stopping the print host", _handshake.ParentPid);
        _lifetime.StopApplication();
    }
}
