using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using Alnerio.Updater.Configuration;
using Alnerio.Updater.Hosting;
using Health = Alnerio.Updater.Health;
using Pipeline = Alnerio.Updater.Pipeline;
using ServiceControl = Alnerio.Updater.ServiceControl;

// SPEC-11 §1.4 — Windows Service host for the verify→apply→verify→rollback pipeline.
//
// Loads the updater configuration, wires Serilog to the configured log directory, takes the
// single-instance lock, hardens the state and data directories, then hosts the worker that
// watches for committed manifests via AddWindowsService.
internal class Program
{
    /// <summary>
    /// Throws on a non-Windows OS so that no controller exists there, and anything that depends on
    /// the controller fails when it is resolved.
    /// </summary>
    internal static ServiceControl.IServiceController GetServiceController(UpdaterConfig config)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                $"AlnerioUpdater's service control runs on Windows only.");
        }
        return new ServiceControl.WindowsServiceController(config.ServiceName);
    }

    /// <summary>
    /// Follows the same Windows-only rule as GetServiceController and also throws when resolved on
    /// any other OS.
    /// </summary>
    internal static ServiceControl.IProcessProbe GetProcessProbe()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "AlnerioUpdater's process probe runs on Windows only.");
        }
        return new ServiceControl.WindowsProcessProbe();
    }

    private static int Main(string[] args) => Run(args);

    /// <summary>
    /// The whole program. <paramref name="configPath"/> and <paramref name="configureServices"/> are
    /// left null when started as the service; tests and the ServiceControl stand-in host
    /// (stubs/ServiceControl) use them to name another config file and to register their own
    /// IServiceController / IProcessProbe over Program's Windows-only ones.
    /// </summary>
    internal static int Run(string[] args, string? configPath = null, Action<IServiceCollection>? configureServices = null)
    {
        // Resolve the config-file path off AppContext.BaseDirectory (NOT Directory.GetCurrentDirectory()):
        // SCM Windows Services with no configured WorkingDirectory start with cwd=%SystemRoot%\System32,
        // so a cwd-relative load would crash on FileNotFoundException and the SCM would restart-loop.
        configPath ??= Path.Combine(AppContext.BaseDirectory, "updater.appsettings.json");

        UpdaterConfig config;
        try
        {
            IConfigurationRoot configRoot = new ConfigurationBuilder()
                .AddJsonFile(configPath, optional: false, reloadOnChange: false)
                .Build();
            // A missing "Updater" section binds to null; an empty raw config is passed on so that
            // UpdaterConfig.Parse, not the binder, decides what happens with absent values.
            UpdaterConfigRaw raw = configRoot.GetSection("Updater").Get<UpdaterConfigRaw>()
                ?? new UpdaterConfigRaw();
            config = UpdaterConfig.Parse(raw);
        }
        catch (Exception ex)
        {
            // Serilog is not configured yet because the log directory comes from this config, so
            // the failure can only go to stderr.
            Console.Error.WriteLine($"Fatal: could not load '{configPath}': {ex.Message}");
            return 2;
        }

        // Serilog: console plus the configured LogDir's updater-log.txt, shared, rolled daily,
        // 30 files retained.
        Directory.CreateDirectory(config.Paths.LogDir);
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: Path.Combine(config.Paths.LogDir, "updater-log.txt"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1073741824L,
                shared: true,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 30)
            .CreateLogger();

        // ---- Single-instance guard -----------------------------------------------------------
        // Acquire the SYSTEM-owned, squat-proof named mutex BEFORE DI/host construction. An
        // already-running updater holds it → later launches exit with code 3 so SCM recovery
        // retries. The guard is held for the rest of Main and released when Main returns.
        using SingleInstanceGuard instanceGuard = SingleInstanceGuard.TryAcquire(
            "Global\\AlnerioUpdater");
        if (instanceGuard.ShouldExit)
        {
            Log.Warning(
                "Another AlnerioUpdater instance holds {Name}; exiting with code {Code} so SCM recovery retries",
                "Global\\AlnerioUpdater",
                3);
            // Main returns here before the finally block that flushes the logger, so this flush is
            // the only one on this path; without it the warning could be lost.
            Log.CloseAndFlush();
            return 3;
        }
        // This check runs only once ShouldExit is false, so a squatted lock logs a warning and
        // startup continues instead of exiting.
        if (instanceGuard.Status == SingleInstanceStatus.Squatted)
        {
            Log.Warning(
                "The single-instance lock {Name} exists but was not created by SYSTEM/Administrators " +
                "(squatted); ignoring it and continuing — the SCM still guarantees one service instance",
                "Global\\AlnerioUpdater");
        }

        try
        {
            Log.Information(
                "AlnerioUpdater starting (product {Product}, flavor {Flavor}, arch {Arch}, service {Service})",
                config.Installer.ProductId,
                config.Installer.Flavor,
                config.Installer.Arch,
                config.ServiceName);

            // Harden StateDir and DataRoot ACLs before the worker starts persisting pipeline state.
            using ILoggerFactory protectionLoggerFactory = new SerilogLoggerFactory(Log.Logger);
            // StateDir is hardened before DataRoot and before the host is built, so no hosted
            // worker can write pipeline state into a directory that has not had its ACLs applied
            // yet.
            StateDirProtection.Enforce(
                config.Paths.StateDir,
                protectionLoggerFactory.CreateLogger(nameof(StateDirProtection)));

            DataRootProtection.Enforce(
                config.Paths.DataRoot,
                protectionLoggerFactory.CreateLogger(nameof(DataRootProtection)));

            HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddSerilog();

            // Native Windows Service host integration under the service name "AlnerioUpdater".
            builder.Services.AddWindowsService(options =>
            {
                // The host's service name is fixed and is separate from config.ServiceName, which
                // names the managed service that the updater stops and starts.
                options.ServiceName = "AlnerioUpdater";
            });

            builder.Services.AddSingleton(config);

            // Windows service control used to stop and start the managed service.
            builder.Services.AddSingleton<ServiceControl.IServiceController>(_ => GetServiceController(config));

            // In-process PID probe (System.Diagnostics.Process) used while waiting for the service to stop.
            builder.Services.AddSingleton<ServiceControl.IProcessProbe>(_ => GetProcessProbe());

            // Coordinator timings: 2 min graceful grace, 2 min poll timeout, 2 s settling delay.
            builder.Services.AddSingleton(sp =>
                new ServiceControl.ServiceControlCoordinator(
                    gracefulGrace: TimeSpan.FromMinutes(2),
                    pollTimeout: TimeSpan.FromMinutes(2),
                    settlingDelay: TimeSpan.FromSeconds(2),
                    // System clock and delay.
                    clock: static () => DateTimeOffset.UtcNow,
                    delay: static (ts, ct) => Task.Delay(ts, ct),
                    logger: sp.GetRequiredService<ILogger<ServiceControl.ServiceControlCoordinator>>()));

            // Health gate: redirects disabled, 3 min total budget, 2 s retry interval.
            builder.Services.AddSingleton<Health.IHealthGate>(sp => new Health.VersionAwareHealthCheck(
                handler: new SocketsHttpHandler { AllowAutoRedirect = false },
                totalBudget: TimeSpan.FromMinutes(3),
                retryInterval: TimeSpan.FromSeconds(2),
                healthCheckLogger: sp.GetRequiredService<ILogger<Health.VersionAwareHealthCheck>>(),
                // System clock and delay.
                clock: static () => DateTimeOffset.UtcNow,
                delay: static (ts, ct) => Task.Delay(ts, ct)));

            // 24-hour backup-freshness gate over the configured backup directories.
            builder.Services.AddSingleton<Pipeline.IBackupPrecondition>(_ => new Pipeline.RecentBackupPrecondition(
                backupsDirs: config.Paths.BackupsDirs,
                maxAge: TimeSpan.FromHours(24),
                // System clock.
                clock: static () => DateTimeOffset.UtcNow));

            // Apply pipeline: every collaborator resolves via the container.
            builder.Services.AddSingleton(sp => new Pipeline.ApplyPipeline(
                config: config,
                service: sp.GetRequiredService<ServiceControl.IServiceController>(),
                processProbe: sp.GetRequiredService<ServiceControl.IProcessProbe>(),
                serviceControl: sp.GetRequiredService<ServiceControl.ServiceControlCoordinator>(),
                health: sp.GetRequiredService<Health.IHealthGate>(),
                backup: sp.GetRequiredService<Pipeline.IBackupPrecondition>(),
                // System clock.
                clock: static () => DateTimeOffset.UtcNow,
                logger: sp.GetRequiredService<ILogger<Pipeline.ApplyPipeline>>()));

            // The worker watches for committed manifests; the full
            // verify→backup→apply→service-control→health→rollback pipeline runs per manifest.
            builder.Services.AddHostedService<UpdaterWorker>();

            configureServices?.Invoke(builder.Services);

            IHost host = builder.Build();
            // Run blocks until the host shuts down, and a normal stop returns 0. The guard's using
            // scope spans this call, so the mutex is held for the service's whole lifetime.
            host.Run();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "AlnerioUpdater terminated unexpectedly");
            return 1;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
