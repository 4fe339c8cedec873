/*
 * Runs the update client end to end against a signed manifest and zip served over loopback HTTP
 * from a temporary folder. Each test publishes a release into the feed, builds a fresh client
 * graph with Wire, and drives check and apply through the coordinator. Every Wire call points at
 * the same files under the temp root (sequence store, committed-sequence file, request file, event
 * log and apply history), so a later Wire sees what earlier runs wrote. Disposal shuts the feed
 * server down first and then deletes the whole temp tree.
 */
using System.Security.Cryptography;
using System.Text;
using Alnerio.Update.Client;
using Alnerio.Update.Client.Center;
using Alnerio.Update.Client.History;
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;

namespace Alnerio.Update.Client.Tests;

/// <summary>
/// The update client wired the way the server's update poller wires it (coordinator over the
/// orchestrator, real fetch/stage/trigger/history), against a signed feed on 127.0.0.1.
/// </summary>
public sealed class UpdateClientTests : IDisposable
{
    /// <summary>
    /// Release sequence used throughout; the expected attempt id "seq12-a1" and update id suffix
    /// "-seq12" in the assertions are built from it.
    /// </summary>
    private const long Seq = 12;
    private readonly string _root = Directory.CreateTempSubdirectory("alnerio-client-").FullName;
    private readonly Feed _feed;
    /// <summary>
    /// Its public half is the only trusted key Wire configures, so a manifest signed with any other
    /// private key fails verification.
    /// </summary>
    private readonly (byte[] Public, byte[] Private) _releaseKey = ManifestSigner.GenerateKeyPair();

    public UpdateClientTests() => _feed = new Feed(Path.Combine(_root, "feed"));

    public void Dispose()
    {
        _feed.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    [Theory]
    [InlineData(true, true, CheckOutcome.Staged, UpdateCenterState.Staged)]
    [InlineData(true, false, CheckOutcome.LicenceRequired, UpdateCenterState.LicenceRequired)]
    [InlineData(false, true, CheckOutcome.CannotReach, UpdateCenterState.CannotReach)]
    public async Task Check_fetches_verifies_and_stages_a_feature_update_only_with_the_entitlement(
        bool trustedSigner, bool entitled, CheckOutcome expected, UpdateCenterState state)
    {
        // The untrusted case signs with a freshly generated key; the expected CannotReach outcome
        // with a "verification failed" detail shows a bad signature is reported as a failed check
        // rather than thrown.
        _feed.Publish("1.1.0", Seq, UpdateKinds.Feature, trustedSigner ? _releaseKey.Private : ManifestSigner.GenerateKeyPair().PrivateKey);
        var client = Wire(entitled);

        var result = await client.Coordinator.CheckAsync(CancellationToken.None);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(state, client.Coordinator.Snapshot().State);
        Assert.Equal(expected == CheckOutcome.Staged ? "1.1.0" : null, client.Coordinator.Snapshot().Staged?.Version);
        // The staged artifact lands at Updates/Staging/<version>/app.zip, and only when the
        // outcome is Staged.
        Assert.Equal(expected == CheckOutcome.Staged, File.Exists(Path.Combine(_root, "Updates", "Staging", "1.1.0", "app.zip")));
        // Not entitled: the operator is told a release exists, nothing is fetched.
        Assert.Equal(expected == CheckOutcome.LicenceRequired ? "1.1.0" : null, client.Availability.Current?.Version);
        if (!trustedSigner) Assert.Contains("verification failed", result.Detail);
    }

    [Fact]
    public async Task Apply_now_hands_the_release_to_the_updater_and_the_gate_stops_after_three_attempts()
    {
        _feed.Publish("1.1.0", Seq, UpdateKinds.Feature, _releaseKey.Private);
        var client = Wire(entitled: true);
        // The check must stage the release first, because ApplyStagedAsync is given Seq and acts
        // on the staged release.
        await client.Coordinator.CheckAsync(CancellationToken.None);

        var applied = await client.Coordinator.ApplyStagedAsync(Seq, UpdateActor.User(Guid.NewGuid(), "manager"), CancellationToken.None);

        Assert.Equal(ApplyStagedStatus.Triggered, applied.Status);
        // First trigger of sequence 12, so the attempt suffix is a1.
        Assert.Equal("seq12-a1", applied.AttemptId);
        Assert.Equal(1, client.Backup.Calls);
        // Stop is signalled on the stopper's completion source; the ten-second wait keeps a
        // missing stop from hanging the run.
        Assert.True(await client.Stopper.Stopped.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var request = File.ReadAllText(Path.Combine(_root, "Updates", "Requests", "update-request.json"));
        Assert.Contains("\"updateId\": \"alnerio-pos-1.1.0-seq12\"", request);
        Assert.Equal(UpdateCenterState.Applying, client.Coordinator.Snapshot().State);
        // The request is still waiting for the updater service: a second click is not a second hand-off.
        Assert.Equal(ApplyStagedStatus.AlreadyPending, (await client.Coordinator.ApplyStagedAsync(Seq, UpdateActor.System, CancellationToken.None)).Status);

        // Two more runs that never committed (process restarts in between) use up the budget of 3.
        var store = new FileAcceptedSequenceStore(Path.Combine(_root, "Updates", "highest-sequence.txt"));
        // The apply above already recorded one trigger; these two bring sequence 12 to three, the
        // budget, and a freshly wired client reading the same file reports RetryExhausted.
        store.RecordTrigger(Seq);
        store.RecordTrigger(Seq);
        Assert.Equal(CheckOutcome.RetryExhausted, (await Wire(entitled: true).Coordinator.CheckAsync(CancellationToken.None)).Outcome);

        // Once the updater commits the sequence, the same release is simply up to date.
        var committed = CommittedSequenceFile.PathUnder(_root);
        // With 12 in the committed file, committedSequence returns Seq, so the same release is
        // treated as installed even though its retry budget is spent.
        File.WriteAllText(committed, Seq.ToString());
        Assert.Equal(CheckOutcome.UpToDate, (await Wire(entitled: true).Coordinator.CheckAsync(CancellationToken.None)).Outcome);
    }

    [Theory]
    [InlineData(null, UpdateAttemptOutcome.Pending)]
    [InlineData("RolledBack", UpdateAttemptOutcome.RolledBack)]
    [InlineData("Committed", UpdateAttemptOutcome.Applied)]
    public async Task History_joins_the_updaters_apply_record_to_the_triggered_attempt(string? executorOutcome, UpdateAttemptOutcome expected)
    {
        // A patch release with entitled false: the apply still yields an attempt id, so patches do
        // not need the feature entitlement.
        _feed.Publish("1.1.0", Seq, UpdateKinds.Patch, _releaseKey.Private);
        var client = Wire(entitled: false);
        await client.Coordinator.CheckAsync(CancellationToken.None);
        var attemptId = (await client.Coordinator.ApplyStagedAsync(Seq, UpdateActor.System, CancellationToken.None)).AttemptId!;
        if (executorOutcome is not null)
        {
            var at = DateTimeOffset.UtcNow;
            // Mimics the updater by appending a started and a finished record for the attempt; in
            // the null case nothing is written and the file is never created, so
            // ExecutorHistoryAvailable is expected to be false.
            File.AppendAllLines(client.ApplyHistoryPath, [
                new ExecutorApplyRecord(attemptId, ExecutorApplyRecord.PhaseStarted, at, Seq, "1.0.0", "1.1.0", null, null).ToJson(),
                new ExecutorApplyRecord(attemptId, ExecutorApplyRecord.PhaseFinished, at.AddSeconds(1), Seq, "1.0.0", "1.1.0", executorOutcome, null).ToJson()]);
        }

        // Reconciliation must run before reading so the updater's records are joined onto the
        // triggered attempt in the event log.
        client.Reconciler.Reconcile();

        var page = client.Reader.Read(1, 25, null);
        var attempt = Assert.Single(page.Items);
        Assert.Equal((attemptId, expected, executorOutcome), (attempt.Id, attempt.Outcome, attempt.ExecutorOutcome));
        Assert.Equal(executorOutcome is not null, page.ExecutorHistoryAvailable);
        // A recorded outcome closes the attempt in the server's own log; a pending one stays open.
        Assert.Equal(executorOutcome is null, client.Reader.LatestTriggeredWithoutOutcome()?.Id == attemptId);
        Assert.Equal(executorOutcome is not null, attempt.IsTerminal);
        Assert.Equal(expected, Assert.Single(client.Reader.Read(1, 25, expected).Items).Outcome);
        // The last check recorded in the event log is the one that staged the release.
        Assert.StartsWith("Staged", client.Reader.LastCheck()!.Detail);
    }

    private Client Wire(bool entitled)
    {
        // All paths hang off the shared root, which is why state survives between Wire calls
        // within one test.
        var updatesRoot = Path.Combine(_root, "Updates");
        var keys = new[] { TrustedUpdateKey.FromPublicKey(_releaseKey.Public) };
        // One handler is shared by the manifest client and the stager, so both fetch over the same
        // connection pool.
        var http = new SocketsHttpHandler();
        var options = new UpdateOptions { Enabled = true, ManifestUrl = _feed.Url + "manifest.json" };
        var install = new InstallIdentity("alnerio-pos", ManifestFlavors.Server, ManifestArchitectures.X64);
        var backup = new CountingBackup();
        var stopper = new SignalStopper();
        var availability = new UpdateAvailabilityState();
        var committedPath = CommittedSequenceFile.PathUnder(_root);
        var eventsPath = Path.Combine(updatesRoot, "History", "server-events.jsonl");
        var applyHistory = Path.Combine(updatesRoot, "State", "apply-history.jsonl");
        // Only the folder is created; the apply history file itself appears only once a test
        // appends to it.
        Directory.CreateDirectory(Path.GetDirectoryName(applyHistory)!);
        var eventLog = new FileUpdateHistorySink(eventsPath);
        var reader = new UpdateHistoryReader(eventsPath, applyHistory);
        // The reconciler sees installed version "1.0.0" and whatever sequence the committed file
        // holds, matching what the orchestrator is given.
        var reconciler = new UpdateHistoryReconciler(reader, eventLog, () => "1.0.0", () => CommittedSequenceFile.Read(committedPath));

        var orchestrator = new UpdateOrchestrator(
            new ManifestClient(http, keys, install),
            new UpdateStager(http, Path.Combine(updatesRoot, "Staging"), keys),
            new UpdateTrigger(backup, stopper, Path.Combine(updatesRoot, "Requests")),
            new Entitlements(entitled), availability,
            new FileAcceptedSequenceStore(Path.Combine(updatesRoot, "highest-sequence.txt")),
            committedSequence: () => CommittedSequenceFile.Read(committedPath),
            currentVersion: () => "1.0.0",
            options: options,
            historySink: eventLog);
        // The pending request path is what lets the coordinator answer AlreadyPending while an
        // earlier update-request.json is still waiting for the updater.
        var coordinator = new UpdateRunCoordinator(new OrchestratorLanes(orchestrator), stopper, reconciler.Reconcile,
            () => "1.0.0", options, TimeSpan.Zero,
            pendingRequestPath: Path.Combine(updatesRoot, "Requests", "update-request.json"));
        return new Client(coordinator, reader, reconciler, availability, backup, stopper, applyHistory);
    }

    private sealed record Client(UpdateRunCoordinator Coordinator, UpdateHistoryReader Reader, UpdateHistoryReconciler Reconciler,
        UpdateAvailabilityState Availability, CountingBackup Backup, SignalStopper Stopper, string ApplyHistoryPath);

    /// <summary>
    /// Entitlement stub whose answer is fixed per Wire call.
    /// </summary>
    private sealed class Entitlements(bool feature) : IUpdateEntitlements
    {
        public bool AllowsFeatureUpdates() => feature;
    }

    private sealed class CountingBackup : IUpdateBackup
    {
        public int Calls;

        /// <summary>
        /// Counts backup calls atomically and always reports success, so the trigger path never
        /// stops on a failed backup.
        /// </summary>
        public Task<bool> TryBackupAsync(CancellationToken ct)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(true);
        }
    }

    private sealed class SignalStopper : IApplicationStopper
    {
        /// <summary>
        /// Asynchronous continuations keep the awaiting test code from running inline inside Stop
        /// on the caller's thread.
        /// </summary>
        public TaskCompletionSource<bool> Stopped { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// TrySetResult tolerates repeated stops without throwing.
        /// </summary>
        public void Stop() => Stopped.TrySetResult(true);
    }

    /// <summary>A folder served over HTTP on 127.0.0.1: the signed manifest and the release zip.</summary>
    private sealed class Feed : IDisposable
    {
        private readonly UpdateFeed.FolderFeed _server;
        private readonly string _folder;

        public Feed(string folder)
        {
            _server = new UpdateFeed.FolderFeed(folder);
            _folder = _server.Folder;
        }

        public string Url => _server.Url;

        public void Publish(string version, long seq, string kind, byte[] signingKey)
        {
            // The manifest's length and SHA-256 are computed from these exact bytes, so the
            // stager's artifact checks pass; each Publish overwrites the previous app.zip.
            var artifact = Encoding.UTF8.GetBytes($"release {version} payload");
            File.WriteAllBytes(Path.Combine(_folder, "app.zip"), artifact);
            var manifest = new UpdateManifest
            {
                SchemaVersion = 1, ProductId = "alnerio-pos", Flavor = ManifestFlavors.Server, Arch = ManifestArchitectures.X64,
                Channel = "stable", Kind = kind, ReleaseSequence = seq, Version = version,
                ArtifactUrl = Url + "app.zip", ArtifactLength = artifact.Length,
                ArtifactSha256 = Convert.ToHexStringLower(SHA256.HashData(artifact)),
                Updater = new UpdaterInfo { Url = Url + "updater.zip", Length = 1, Sha256 = new string('0', 64), Version = "1.0.0", MinProtocol = 1 },
                PublishedAt = DateTimeOffset.UtcNow.AddMinutes(-1), ExpiresAt = DateTimeOffset.UtcNow.AddDays(7), KeyId = "",
            };
            // The manifest is signed with the given key and written as JSON next to the zip,
            // replacing any earlier manifest.
            File.WriteAllText(Path.Combine(_folder, "manifest.json"), ManifestSigner.Sign(manifest, signingKey).ToJson());
        }

        public void Dispose() => _server.Dispose();
    }
}
