// Runs the updater (AlnerioUpdater's own Program.Run) off Windows with the ServiceControl
// stand-in handed in where Program would use the Windows service controller and process probe,
// and records the updater as running while it runs (UpdaterServiceRecord).
// Usage: ServiceControlStandIn [path/to/updater.appsettings.json]
// (default: updater.appsettings.json beside this program). The stand-in's app process is
// stopped when the updater exits.
using Alnerio.Updater.Configuration;
using Alnerio.Updater.ServiceControl;
using Microsoft.Extensions.DependencyInjection;

namespace ServiceControlStandIn;

public static class StandInHost
{
    public static int Main(string[] args)
    {
        string? configPath = args.Length > 0 ? Path.GetFullPath(args[0]) : null;
        ChildProcessServiceController? app = null;
        try
        {
            return Program.Run(args.Skip(1).ToArray(), configPath, services =>
            {
                services.AddSingleton<IServiceController>(sp =>
                {
                    var config = sp.GetRequiredService<UpdaterConfig>();
                    return app = new ChildProcessServiceController(config.Paths.InstallDir, config.HealthUrl);
                });
                services.AddSingleton<IProcessProbe>(new ChildProcessProbe());
                services.AddHostedService<UpdaterServiceRecord>();
            });
        }
        finally
        {
            app?.Dispose();
        }
    }
}
