using Alnerio.Devices.Abstractions;
using Alnerio.Printing.Transport;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Alnerio.Host;

/// <summary>
/// Wires and runs the host.
/// </summary>
public static class HostProgram
{
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(30);

    public const string ServiceSwitch = "--service";

    /// <summary>
    /// Runs the host until a clean stop.
    /// </summary>
    /// <returns>
    /// 0 on a clean stop; 2 for a bad or missing handshake; 3 when another host for the same
    /// token is already running; 4 when started with the reserved service switch.
    /// </returns>
    public static async Task<int> RunAsync(string[] args, TextReader stdin, TimeSpan? handshakeTimeout = null)
    {
        // Checked before reading stdin, so the reserved switch exits with 4 without waiting for a
        // handshake.
        if (args.Contains(ServiceSwitch, StringComparer.OrdinalIgnoreCase))
        {
            // Reserved, and not silently the console host.
            Log.Fatal("{Switch} is reserved for the Windows-service host, which is not part of this release", ServiceSwitch);
            return 4;
        }

        var timeout = handshakeTimeout ?? HandshakeTimeout;

        HostHandshake handshake;
        try
        {
            // ReadLine blocks, so it runs on the pool and only the wait is bounded; on timeout
            // that read is left pending.
            var line = await Task.Run(stdin.ReadLine).WaitAsync(timeout);
            // End of input yields null, which becomes empty and fails parsing as an empty
            // handshake.
            handshake = HostHandshake.Parse(line ?? string.Empty);
        }
        catch (FormatException malformed)
        {
            Log.Fatal("Bad handshake: {Reason}", malformed.Message);
            return 2;
        }
        catch (TimeoutException)
        {
            Log.Fatal("No handshake on stdin within {Seconds} s", timeout.TotalSeconds);
            return 2;
        }

        // The lock is held for the whole run and released when RunAsync returns, after the host
        // stops.
        using var single = HostInstanceLock.TryAcquire(handshake.MutexName());
        if (single == null)
        {
            Log.Fatal("Another print host already runs for this terminal; exiting");
            return 3;
        }

        // The builder's defaults are disabled; the logger is then attached explicitly.
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new Microsoft.Extensions.Hosting.HostApplicationBuilderSettings
        {
            DisableDefaults = true,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddSerilog();

        builder.Services.AddSingleton(handshake);
        builder.Services.AddSingleton(new HostConnectionOptions());
        // The token client gets the parsed handshake directly, the same instance registered above.
        builder.Services.AddSingleton(sp => new HostTokenClient(handshake, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<HostTokenClient>>()));
        builder.Services.AddSingleton(
            sp => new PrinterService(
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PrinterService>>(),
                outputRoot: HostPaths.PrintOutputRoot,
                queue: KnownPrintQueues.ForThisMachine()));
        builder.Services.AddSingleton(sp => new LocalDeviceHost(
            sp.GetRequiredService<PrinterService>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<LocalDeviceHost>>()));
        builder.Services.AddSingleton(sp => new HostCommandRunner(
            sp.GetRequiredService<LocalDeviceHost>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<HostCommandRunner>>(),
            new HostCommandRunnerOptions
            {
                // Where the jobs already printed survive a restart of this process.
                PrintedJobsFile = HostPaths.PrintedJobsFile(handshake.RegistrationKey())
            }));

        // The hub client and the parent watch run side by side; either stopping the application
        // ends RunAsync with 0.
        builder.Services.AddHostedService<HostHubClient>();
        builder.Services.AddHostedService<ParentWatch>();

        Log.Information("Alnerio print host {Version} for terminal '{Name}' -> {Server}",
            handshake.ShellVersion, handshake.TerminalName, handshake.ServerUrl);

        await builder.Build().RunAsync();
        return 0;
    }
}
