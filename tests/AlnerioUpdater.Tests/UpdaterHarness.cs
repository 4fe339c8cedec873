/*
 * Builds a throwaway updater installation and runs Program.Run on a background thread, as the
 * service host would. The constructor reserves a loopback port, lays out the data and install
 * folders, writes the config and starts the app. StartAsync injects the controller, probe,
 * coordinator and health gate with short timings and waits until the host's lifetime is reachable.
 * Tests stage signed releases in the staging folder, drop files into the request inbox, and poll
 * apply-history.jsonl and /health until the updater is done. The assembly runs its tests one at a
 * time.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;
using Alnerio.Updater.Health;
using Alnerio.Updater.ServiceControl;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ServiceControlStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlnerioUpdater.Tests;

/// <summary>
/// One updater installation under a temp folder: data root with a fresh backup, an install tree
/// at version 1.0.0 whose app (the ServiceControl stand-in's child process) is running, a config
/// trusting a release key and a recovery key generated here, and Program.Run started with the
/// stand-in handed in through its DI seam.
/// </summary>
public sealed class UpdaterHarness : IDisposable
{
    /// <summary>
    /// Unique root per harness, so tests never share installs; Dispose deletes it.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "alnerio-updater-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The release key signs staged manifests and its public half is the config's trusted key; the
    /// recovery key's public half goes into the config's recovery keys.
    /// </summary>
    public readonly (byte[] Public, byte[] Private) ReleaseKey = ManifestSigner.GenerateKeyPair();
    public readonly (byte[] Public, byte[] Private) RecoveryKey = ManifestSigner.GenerateKeyPair();
    public readonly string HealthUrl;
    public readonly ChildProcessServiceController App;

    public UpdaterHarness()
    {
        // Binding port 0 lets the OS pick a free loopback port, which goes into the health URL.
        // The listener is then released so the app can listen there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        HealthUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/health";
        listener.Stop();

        // Seeds version.txt at 1.0.0, and release zips carry their own version.txt, so tests read
        // this file and /health to tell which tree is live.
        Directory.CreateDirectory(Install);
        File.WriteAllText(Path.Combine(Install, "version.txt"), "1.0.0");
        Directory.CreateDirectory(Requests);
        Directory.CreateDirectory(Path.Combine(Data, "backups"));
        File.WriteAllText(Path.Combine(Data, "backups", "pre-update.bak"), "backup");
        // The Updater section uses the same product, flavor and arch as the staged manifests so
        // requests can match, and the keys are the base64 public keys generated above.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new
        {
            Updater = new
            {
                DataRoot = Data, InstallDir = Install, ServiceName = "AlnerioApi", HealthUrl,
                Flavor = "server", Arch = "x64", ProductId = "alnerio-pos",
                TrustedKeys = new[] { Convert.ToBase64String(ReleaseKey.Public) },
                RecoveryKeys = new[] { Convert.ToBase64String(RecoveryKey.Public) },
            },
        }));
        // The app process starts before the updater, so every test begins with a running 1.0.0
        // whose process id can be compared after an apply.
        App = new ChildProcessServiceController(Install, HealthUrl);
        App.IssueStart();
    }

    public string Data => Path.Combine(Root, "data");
    public string Install => Path.Combine(Root, "install");
    public string ConfigPath => Path.Combine(Root, "updater.appsettings.json");
    public string Requests => Path.Combine(Data, "Updates", "Requests");
    public string State => Path.Combine(Data, "Updates", "State");
    public string? ActiveVersion => File.Exists(Path.Combine(Install, "active.version")) ? File.ReadAllText(Path.Combine(Install, "active.version")) : null;

    /// <summary>Starts the program as the service would run it, with the stand-in and short timings handed in.</summary>
    public async Task<Running> StartAsync(TimeSpan? healthBudget = null)
    {
        // Completed by LifetimeHandle once the host starts its hosted services, and
        // RunContinuationsAsynchronously keeps the awaiting test off the host's startup thread.
        var lifetime = new TaskCompletionSource<IHostApplicationLifetime>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Program.Run blocks until the host stops, so it gets its own long-running thread, and its
        // int result is the exit code that StopAsync later awaits.
        var exit = Task.Factory.StartNew(() => Program.Run([], ConfigPath, services =>
        {
            services.AddSingleton<IServiceController>(App);
            services.AddSingleton<IProcessProbe>(new ChildProcessProbe());
            // Built by hand, so the test supplies its own durations, the system clock and
            // Task.Delay instead of configured values.
            services.AddSingleton(sp => new ServiceControlCoordinator(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), TimeSpan.Zero,
                () => DateTimeOffset.UtcNow, Task.Delay, sp.GetRequiredService<ILogger<ServiceControlCoordinator>>()));
            // The health budget defaults to two seconds and can be raised by the caller, as the
            // resume test does to hold an apply in progress.
            services.AddSingleton<IHealthGate>(sp => new VersionAwareHealthCheck(new SocketsHttpHandler { AllowAutoRedirect = false },
                healthBudget ?? TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(100),
                sp.GetRequiredService<ILogger<VersionAwareHealthCheck>>(), () => DateTimeOffset.UtcNow, Task.Delay));
            // Gives the test a handle on the host lifetime as soon as the hosted services start.
            services.AddHostedService(sp => new LifetimeHandle(sp.GetRequiredService<IHostApplicationLifetime>(), lifetime));
        }), TaskCreationOptions.LongRunning);
        // Waits for whichever comes first, the host starting or Run returning early, and the
        // 30-second cap keeps a hang from stalling the run.
        await Task.WhenAny(lifetime.Task, exit).WaitAsync(TimeSpan.FromSeconds(30));
        Assert.False(exit.IsCompleted, "the updater exited at start");
        return new Running(await lifetime.Task, exit);
    }

    public sealed record Running(IHostApplicationLifetime Lifetime, Task<int> Exit)
    {
        /// <summary>
        /// Requests a graceful stop, then returns Run's exit code, which the tests expect to be 0
        /// after a clean stop.
        /// </summary>
        public async Task<int> StopAsync()
        {
            Lifetime.StopApplication();
            return await Exit.WaitAsync(TimeSpan.FromSeconds(30));
        }
    }

    private sealed class LifetimeHandle(IHostApplicationLifetime lifetime, TaskCompletionSource<IHostApplicationLifetime> started) : IHostedService
    {
        /// <summary>
        /// TrySetResult tolerates being called more than once, so a repeated start cannot throw
        /// here.
        /// </summary>
        public Task StartAsync(CancellationToken ct) { started.TrySetResult(lifetime); return Task.CompletedTask; }
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>Stages a signed release whose zip holds <paramref name="appVersion"/> as the app's version; returns its update id.</summary>
    public string StageRelease(string version, long seq, string? appVersion = null, string tamper = "")
    {
        byte[] zip;
        using (var buffer = new MemoryStream())
        {
            // leaveOpen keeps the buffer usable after the archive is disposed. Disposing the
            // archive writes the zip's directory, so ToArray has to come after both using blocks.
            using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            using (var entry = new StreamWriter(archive.CreateEntry("version.txt").Open()))
                entry.Write(appVersion ?? version);
            zip = buffer.ToArray();
        }
        // Length and hash come from the untampered zip, so a checksum tamper below leaves them
        // stale. appVersion lets the zip claim a version other than the manifest's.
        var manifest = new UpdateManifest
        {
            SchemaVersion = 1, ProductId = "alnerio-pos", Flavor = "server", Arch = "x64", Channel = "stable", Kind = "patch",
            ReleaseSequence = seq, Version = version, ArtifactUrl = $"http://127.0.0.1/alnerio-{version}.zip",
            ArtifactLength = zip.Length, ArtifactSha256 = Convert.ToHexStringLower(SHA256.HashData(zip)),
            Updater = new UpdaterInfo { Url = "http://127.0.0.1/updater.zip", Length = 1, Sha256 = new string('0', 64), Version = "1.0.0", MinProtocol = 1 },
            PublishedAt = DateTimeOffset.UtcNow.AddMinutes(-1), ExpiresAt = DateTimeOffset.UtcNow.AddDays(1), KeyId = "",
        };
        var signed = ManifestSigner.Sign(manifest, ReleaseKey.Private);
        // Replaces the signature but leaves the payload as signed, and the program test expects
        // this to end as UnknownUpdate.
        if (tamper == "signature")
            signed = signed with { Signature = Convert.ToBase64String(new byte[64]) };
        // Flips the last byte after hashing, so the length still matches but the SHA-256 does not.
        if (tamper == "checksum")
            zip[^1] ^= 0xFF;
        // The staging folder is named by version, and the zip's file name matches the end of
        // ArtifactUrl.
        var dir = Path.Combine(Data, "Updates", "Staging", version);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "manifest.json"), signed.ToJson());
        File.WriteAllBytes(Path.Combine(dir, $"alnerio-{version}.zip"), zip);
        // Builds the id from product, version and sequence, matching the request ids the tests
        // drop.
        return $"alnerio-pos-{version}-seq{seq}";
    }

    /// <summary>Drops a file into the request inbox and, when asked, waits until the updater has taken it (a request: and finished it).</summary>
    public async Task DropAsync(string fileName, string content, bool waitTaken = true)
    {
        var path = Path.Combine(Requests, fileName);
        // Counts finished records before the drop, so the wait can tell a new finish from earlier
        // ones.
        var finished = History().Count(r => r.Phase == ExecutorApplyRecord.PhaseFinished);
        // Writes under a .tmp name and then moves it in, so the request shows up under its real
        // name only once it is complete.
        File.WriteAllText(path + ".tmp", content);
        File.Move(path + ".tmp", path);
        if (waitTaken)
            await WaitUntilAsync(() => !File.Exists(path)
                && (fileName != "update-request.json" || History().Count(r => r.Phase == ExecutorApplyRecord.PhaseFinished) > finished));
    }

    public string Request(string updateId) => JsonSerializer.Serialize(new { updateId });

    public List<ExecutorApplyRecord> History()
    {
        var path = Path.Combine(State, "apply-history.jsonl");
        if (!File.Exists(path)) return [];
        // Lines that fail to parse become null and are filtered out, so a partly written line does
        // not break polling.
        return File.ReadAllLines(path).Select(l => ExecutorApplyRecord.TryParse(l, out var r) ? r : null).OfType<ExecutorApplyRecord>().ToList();
    }

    /// <summary>The version the running app reports on /health, waiting for it to answer.</summary>
    public async Task<string?> AppVersionAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        // Up to 50 tries 100 ms apart cover the time the app takes to restart. Only
        // HttpRequestException is retried, so a timeout or an unexpected body propagates.
        for (var i = 0; i < 50; i++)
        {
            try { return JsonDocument.Parse(await http.GetStringAsync(HealthUrl)).RootElement.GetProperty("version").GetString(); }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        return null;
    }

    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Fails the test instead of hanging once the deadline has passed.
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the updater");
            await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        // Stops the app process before deleting the folder, and a leftover file lock is tolerated.
        App.Dispose();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
