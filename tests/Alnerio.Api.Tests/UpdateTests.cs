/*
 * Runs the server's update center against a local feed. Publish writes a release zip and a
 * manifest signed with a key pair made per test instance, and the server is set to trust only that
 * public key. Each test calls /api/update endpoints and checks both the JSON answers and the files
 * left under the shared data root. The server finds the updater's service record through a
 * process-wide environment variable, so the constructor points that variable at this host's folder
 * and Dispose restores it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;
using ServiceControlStandIn;
using UpdateFeed;

namespace Alnerio.Api.Tests;

/// <summary>
/// The update center of the started server against the update-feed stand-in on 127.0.0.1, which
/// serves the manifest and release zip signed here with a release key the server trusts through
/// <c>Update:TrustedKeys</c>. The server's data root is shared with the updater: Updates/Staging,
/// Updates/Requests/update-request.json, Updates/State/apply-history.jsonl.
/// </summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// The public half goes into Update:TrustedKeys. Publish signs with the private half unless a
    /// test passes another key.
    /// </summary>
    private readonly (byte[] Public, byte[] Private) _releaseKey = ManifestSigner.GenerateKeyPair();
    /// <summary>
    /// A unique temp folder per instance, so test instances do not share manifests or zips.
    /// </summary>
    private readonly FolderFeed _feed = new(Path.Combine(Path.GetTempPath(), "alnerio-feed-" + Guid.NewGuid().ToString("N")));
    /// <summary>
    /// The manifest architecture follows the test process; any process that is not Arm64 is treated
    /// as X64.
    /// </summary>
    private static readonly string Arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? ManifestArchitectures.Arm64 : ManifestArchitectures.X64;
    private readonly ApiHost _host = new();
    /// <summary>
    /// Saved before the constructor overwrites the variable, so Dispose can put back the earlier
    /// value; null removes the variable.
    /// </summary>
    private readonly string? _previousServiceControl = Environment.GetEnvironmentVariable(UpdaterServiceRecord.RootVariable);
    private readonly string _serviceControl;

    public UpdateTests()
    {
        // The server asks the service-control stand-in of this test alone whether the updater runs.
        _serviceControl = Path.Combine(_host.Root, "service-control");
        // Set process-wide before any test uses the host. The ServiceControlStandIn process
        // started later receives the same folder through its own environment.
        Environment.SetEnvironmentVariable(UpdaterServiceRecord.RootVariable, _serviceControl);
        _host.Settings["Update:Enabled"] = "true";
        _host.Settings["Update:ManifestUrl"] = _feed.Url + "manifest.json";
        // Index 0 of the TrustedKeys array, holding the base64 public key. It is the only key
        // listed, so a manifest signed with any other key fails verification.
        _host.Settings["Update:TrustedKeys:0"] = Convert.ToBase64String(_releaseKey.Public);
    }

    public void Dispose()
    {
        // The server is stopped before the variable is restored and the feed is torn down.
        _host.Dispose();
        Environment.SetEnvironmentVariable(UpdaterServiceRecord.RootVariable, _previousServiceControl);
        _feed.Dispose();
        Directory.Delete(_feed.Folder, recursive: true);
    }

    [Fact]
    public async Task Check_stages_a_trusted_release_and_refuses_an_untrusted_signer_and_a_feature_release_in_trial()
    {
        var owner = await _host.OwnerAsync();
        // A patch release with sequence 5, signed with the trusted key; the trial is allowed to
        // fetch it.
        Publish("1.0.1", 5, UpdateKinds.Patch, _releaseKey.Private);

        // A check fetches, verifies and stages the release; its zip is stored under
        // Staging/<version>/app.zip.
        var staged = await ApiHost.DataAsync(await owner.PostAsync("/api/update/check", null));
        Assert.Equal(("Staged", "1.0.1"), (staged.GetProperty("state").GetString(), staged.GetProperty("staged").GetProperty("version").GetString()));
        Assert.True(File.Exists(Path.Combine(_host.Root, "Updates", "Staging", "1.0.1", "app.zip")));
        var overview = await ApiHost.DataAsync(await owner.GetAsync("/api/update/overview"));
        // The overview reports the manifest's release sequence, 5, alongside the state.
        Assert.Equal(("Staged", 5), (overview.GetProperty("state").GetString(), overview.GetProperty("staged").GetProperty("releaseSequence").GetInt32()));

        // The trial grants no updates.feature: a feature release is only announced, not fetched.
        Publish("1.1.0", 6, UpdateKinds.Feature, _releaseKey.Private);
        // Sequence 6 supersedes the staged 5, but its feature kind makes the check answer
        // LicenceRequired and create no staging folder for 1.1.0.
        var feature = await ApiHost.DataAsync(await owner.PostAsync("/api/update/check", null));
        Assert.Equal("LicenceRequired", feature.GetProperty("outcome").GetString());
        Assert.False(Directory.Exists(Path.Combine(_host.Root, "Updates", "Staging", "1.1.0")));
        // The anonymous status still announces 1.1.0 as available, even though it was not staged.
        var status = await ApiHost.DataAsync(await _host.CreateClient().GetAsync("/api/update/status"));
        Assert.Equal((true, "1.1.0"), (status.GetProperty("updateAvailable").GetBoolean(), status.GetProperty("version").GetString()));

        // Signed with a freshly generated key the server does not list. The check reports this as
        // CannotReach, with the verification failure in detail.
        Publish("1.0.2", 7, UpdateKinds.Patch, ManifestSigner.GenerateKeyPair().PrivateKey);
        var untrusted = await ApiHost.DataAsync(await owner.PostAsync("/api/update/check", null));
        Assert.Equal("CannotReach", untrusted.GetProperty("outcome").GetString());
        Assert.Contains("verification failed", untrusted.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task Apply_now_hands_the_release_to_the_updater_on_the_stand_in_and_answers_EXECUTOR_UNAVAILABLE_without_one()
    {
        var owner = await _host.OwnerAsync();
        Publish("1.0.1", 5, UpdateKinds.Patch, _releaseKey.Private);
        await ApiHost.DataAsync(await owner.PostAsync("/api/update/check", null));
        // Created up front so the emptiness check below can list the folder; Directory.GetFiles
        // throws on a missing folder.
        var requests = Directory.CreateDirectory(Path.Combine(_host.Root, "Updates", "Requests")).FullName;

        // No updater runs: the service-control stand-in reports none.
        var refused = await owner.PostAsJsonAsync("/api/update/apply-now", new { releaseSequence = 5 });

        // With no updater running, the answer is 409 Conflict, no request file is written and no
        // backup is taken.
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.Equal("EXECUTOR_UNAVAILABLE", await ApiHost.ErrorCodeAsync(refused));
        Assert.Empty(Directory.GetFiles(requests));
        Assert.Empty((await ApiHost.DataAsync(await owner.GetAsync("/api/backups"))).EnumerateArray());

        // The updater on the stand-in, on the server's data root: the request is handed over and picked up.
        var config = Path.Combine(_host.Root, "updater.appsettings.json");
        // The updater's own settings: the same data root and trusted key as the server, an install
        // folder inside the root, and a health URL on a free loopback port.
        File.WriteAllText(config, JsonSerializer.Serialize(new { Updater = new
        {
            DataRoot = _host.Root, InstallDir = Path.Combine(_host.Root, "install"), ServiceName = "AlnerioApi",
            HealthUrl = $"http://127.0.0.1:{FreePort()}/health", Flavor = "server", Arch, ProductId = "alnerio-pos",
            TrustedKeys = new[] { Convert.ToBase64String(_releaseKey.Public) },
        } }));
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ServiceControlStandIn.dll"), config]);
        // The child process gets the same service-control folder as the server, so the server can
        // see it as the running updater.
        start.Environment[UpdaterServiceRecord.RootVariable] = _serviceControl;
        using var updater = Process.Start(start)!;
        try
        {
            // Polls until executorRunning turns true, because the child process needs time to
            // start.
            await PrintDeviceTests.WaitForAsync(async () =>
                (await ApiHost.DataAsync(await owner.GetAsync("/api/update/overview"))).GetProperty("executorRunning").GetBoolean());
            var handedOver = await ApiHost.DataAsync(await owner.PostAsJsonAsync("/api/update/apply-now", new { releaseSequence = 5 }));

            // The attempt id for release sequence 5 is expected to be seq5-a1. The same id is then
            // looked for in the apply history.
            Assert.Equal("seq5-a1", handedOver.GetProperty("attemptId").GetString());
            // A successful hand-over leaves exactly one database backup under data/backups, unlike
            // the refused call above.
            Assert.Single(Directory.GetFiles(Path.Combine(_host.Root, "data", "backups"), "*.db"));
            var applyHistory = Path.Combine(_host.Root, "Updates", "State", "apply-history.jsonl");
            await PrintDeviceTests.WaitForAsync(() => File.Exists(applyHistory) && File.ReadAllText(applyHistory).Contains("\"seq5-a1\""));
        }
        finally
        {
            // Runs even when an assertion fails, so the child and anything it started do not
            // outlive the test.
            updater.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task History_shows_the_outcome_the_updater_wrote_for_the_staged_attempt()
    {
        var owner = await _host.OwnerAsync();
        Publish("1.0.1", 5, UpdateKinds.Patch, _releaseKey.Private);
        await ApiHost.DataAsync(await owner.PostAsync("/api/update/check", null));
        var applyHistory = Path.Combine(_host.Root, "Updates", "State", "apply-history.jsonl");
        // File.AppendAllLines does not create folders, so the State folder is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(applyHistory)!);
        var at = DateTimeOffset.UtcNow;
        // Two JSON lines for attempt seq5-a1, moving from 1.0.0 to 1.0.1: a Started record, then a
        // Finished record five seconds later with outcome Committed.
        File.AppendAllLines(applyHistory, [
            new ExecutorApplyRecord("seq5-a1", ExecutorApplyRecord.PhaseStarted, at, 5, "1.0.0", "1.0.1", null, null).ToJson(),
            new ExecutorApplyRecord("seq5-a1", ExecutorApplyRecord.PhaseFinished, at.AddSeconds(5), 5, "1.0.0", "1.0.1", "Committed", null).ToJson()]);

        // The filter asks for Applied, and the single item returned carries Committed, so a
        // Committed outcome counts as applied.
        var history = await ApiHost.DataAsync(await owner.GetAsync("/api/update/history?outcome=Applied"));

        var attempt = Assert.Single(history.GetProperty("items").EnumerateArray());
        Assert.Equal(("seq5-a1", "1.0.1", "Committed"), (attempt.GetProperty("id").GetString(),
            attempt.GetProperty("toVersion").GetString(), attempt.GetProperty("executorOutcome").GetString()));
        Assert.True(history.GetProperty("executorHistoryAvailable").GetBoolean());
    }

    [Fact]
    public async Task Tills_get_the_terminal_manifest_and_their_versions_are_listed()
    {
        // Creating wwwroot/terminal-update and taking its parent gives the web root that the
        // webroot setting points at below.
        var webRoot = Directory.CreateDirectory(Path.Combine(_host.Root, "wwwroot", "terminal-update")).Parent!.FullName;
        File.WriteAllText(Path.Combine(webRoot, "terminal-update", "Till_2.4.0_x64-setup.exe"), "installer");
        // The till manifest is built from this JSON; only the version and the installer file name
        // are checked below.
        File.WriteAllText(Path.Combine(webRoot, "terminal-update", "terminal-update.json"), JsonSerializer.Serialize(new
        {
            version = "2.4.0", fileName = "Till_2.4.0_x64-setup.exe", signature = "c2ln", sha256 = "00", pubDate = "2026-01-01T00:00:00Z", notes = "n",
        }));
        _host.Settings["webroot"] = webRoot;
        var owner = await _host.OwnerAsync();

        var manifest = JsonDocument.Parse(await _host.CreateClient().GetStringAsync("/api/terminal-update/latest.json")).RootElement;
        Assert.Equal("2.4.0", manifest.GetProperty("version").GetString());
        // The windows-x86_64 URL ends in the path of the installer written above.
        Assert.EndsWith("/terminal-update/Till_2.4.0_x64-setup.exe",
            manifest.GetProperty("platforms").GetProperty("windows-x86_64").GetProperty("url").GetString());

        // A paired till signs in with its registration token and reports its version on each call.
        var paired = await _host.PairTillAsync(owner);
        // Passing the registration token at login links the resulting access token to the paired
        // terminal, which is listed below as Till 1.
        var login = await _host.LoginAsync(ApiHost.OwnerEmail, ApiHost.OwnerPassword, paired.GetProperty("registrationToken").GetString());
        var till = _host.Bearer(login.GetProperty("accessToken").GetString()!);
        // Every request from this client carries 2.3.4, which the update terminal list is expected
        // to show as appVersion.
        till.DefaultRequestHeaders.Add("X-Alnerio-Terminal-Version", "2.3.4");
        await ApiHost.DataAsync(await till.GetAsync("/api/terminals"));

        var terminals = await ApiHost.DataAsync(await owner.GetAsync("/api/update/terminals"));
        var terminal = Assert.Single(terminals.EnumerateArray());
        Assert.Equal(("Till 1", "2.3.4", true), (terminal.GetProperty("name").GetString(),
            terminal.GetProperty("appVersion").GetString(), terminal.GetProperty("online").GetBoolean()));
    }

    /// <summary>
    /// Binds a listener to loopback port 0 so the OS picks an unused port, reads that port back,
    /// and releases it when the listener is disposed.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Puts a release zip and its manifest, signed with the given key, on the feed.</summary>
    private void Publish(string version, long seq, string kind, byte[] signingKey)
    {
        var zipPath = Path.Combine(_feed.Folder, "app.zip");
        // The feed holds one app.zip, so the previous release's zip is removed first; File.Delete
        // does nothing when the file is missing.
        File.Delete(zipPath);
        // The zip holds one entry, version.txt, containing the version. The using blocks close the
        // archive before its bytes are read.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        using (var entry = new StreamWriter(zip.CreateEntry("version.txt").Open()))
            entry.Write(version);
        // The manifest's length and SHA-256 are taken from these exact bytes, so they match the
        // file the feed serves.
        var artifact = File.ReadAllBytes(zipPath);
        var manifest = new UpdateManifest
        {
            SchemaVersion = 1, ProductId = "alnerio-pos", Flavor = ManifestFlavors.Server,
            Arch = Arch,
            Channel = "stable", Kind = kind, ReleaseSequence = seq, Version = version,
            ArtifactUrl = _feed.Url + "app.zip", ArtifactLength = artifact.Length,
            ArtifactSha256 = Convert.ToHexStringLower(SHA256.HashData(artifact)),
            Updater = new UpdaterInfo { Url = _feed.Url + "updater.zip", Length = 1, Sha256 = new string('0', 64), Version = "1.0.0", MinProtocol = 1 },
            PublishedAt = DateTimeOffset.UtcNow.AddMinutes(-1), ExpiresAt = DateTimeOffset.UtcNow.AddDays(7), KeyId = "",
        };
        // Signs the whole manifest with the given key and overwrites manifest.json, which
        // Update:ManifestUrl points at.
        File.WriteAllText(Path.Combine(_feed.Folder, "manifest.json"), ManifestSigner.Sign(manifest, signingKey).ToJson());
    }
}
