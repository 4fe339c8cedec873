using Alnerio.Application.Common.Interfaces;
using Alnerio.Update.Client;
using Alnerio.Update.Client.Center;
using Alnerio.Update.Client.History;
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Api.Updates;

/// <summary>
/// The branch→branch colocation poller (UPDATE_REDESIGN.md §1/§6/§11): polls the cloud
/// server-branch manifest on an interval and drives Check → Stage → Hand-off. Strictly
/// additive and configuration-inert: while updates are disabled (the default — see
/// <see cref="UpdateOptions.IsActive"/>) or no trusted keys are configured the loop
/// doesn't heartbeat at all, so a relocated package cannot start checking anything until
/// deployment configuration names the endpoint and the public keys. An update only ever
/// applies through the external updater's start gate; this service never installs.
/// </summary>
public sealed class UpdateCheckerService : BackgroundService
{
    /// <summary>The manifest product this Server installation serves.</summary>
    private const string ProductId = "alnerio-pos";

    private const string ApplyHistoryFileName = "apply-history.jsonl";
    private const string RequestFileName = "update-request.json";

    /// <summary>Small pause between shutdown and handoff so in-flight writes can settle.</summary>
    private static readonly TimeSpan ManualStopDelay = TimeSpan.FromSeconds(2);

    /// <summary>Let the embedded server finish migrations/warm-up before the first check.</summary>
    private static readonly TimeSpan Warmup = TimeSpan.FromMinutes(1);

    private readonly IConfiguration _configuration;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<UpdateCheckerService> _logger;
    private readonly ILicenseEntitlements _entitlements;
    private readonly UpdateAvailabilityState _availability;
    private readonly ServerUpdateCenter _center;
    private readonly ILoggerFactory _loggerFactory;

    public UpdateCheckerService(
        IConfiguration configuration,
        IServiceScopeFactory scopeFactory,
        IHostApplicationLifetime lifetime,
        ILicenseEntitlements entitlements,
        UpdateAvailabilityState availability,
        ServerUpdateCenter center,
        ILoggerFactory loggerFactory)
    {
        _configuration = configuration;
        _scopeFactory = scopeFactory;
        _lifetime = lifetime;
        _entitlements = entitlements;
        _availability = availability;
        _center = center;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<UpdateCheckerService>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Missing section binds to null, so a fresh default UpdateOptions keeps the poller
        // inactive rather than throwing.
        var options = _configuration.GetSection("Update").Get<UpdateOptions>() ?? new UpdateOptions();
        if (!options.IsActive)
        {
            _logger.LogInformation("Auto-update disabled (Update:Enabled/ManifestUrl blank); poller idle");
            return;
        }

        // Fail-closed: with no usable key nothing could be verified, so the loop never starts
        // instead of running unverified.
        var trustedKeys = LoadTrustedKeys();
        if (trustedKeys.Count == 0)
        {
            _logger.LogWarning(
                "Auto-update enabled but no trusted update keys are configured; staying idle (fail-closed)");
            return;
        }
        // Every state, staging, request and history path hangs off the data root, so without it
        // there is nowhere durable to write.
        var dataRoot = _configuration["Desktop:DataRoot"];
        if (string.IsNullOrWhiteSpace(dataRoot))
        {
            _logger.LogWarning("Auto-update enabled but Desktop:DataRoot is unset; poller idle");
            return;
        }

        var updatesRoot = Path.Combine(dataRoot, "Updates");
        var install = new InstallIdentity(ProductId, ResolveFlavor(), ResolveArch());
        var currentVersion = Endpoints.VersionEndpoints.ResolveVersion();
        _logger.LogInformation(
            "Auto-update poller started: {Product}/{Flavor}/{Arch} v{Version}, every {Interval}, window {Hour:D2}:00, {Keys} trusted key(s)",
            install.ProductId, install.Flavor, install.Arch, currentVersion,
            options.PollInterval, options.MaintenanceWindowHour, trustedKeys.Count);

        // redirects are allowed on purpose (bucket 302s are VALIDATED, never trusted: every
        // manifest/artifact is signature-verified downstream); 5-hop cap as defense in depth.
        using var http = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        };

        // THE single policy path for the whole verified-metadata lifecycle: every fetch
        // validates AND durably persists intermediate signer sets before the release manifest
        // is even considered; rollback remembers the release ANCHOR keys for every remembered
        // sequence. Cold start (no remembered state) from a moved branch is FAIL-CLOSED: the
        // executor reports IndeterminateCheckFailure rather than install.
        var keySets = new TrustedKeySetStore(
            Path.Combine(updatesRoot, "State"),
            UpdateTrustAnchors.FromConfigOrDefault(
                _configuration.GetSection("Update:RecoveryKeys").GetChildren().Select(c => c.Value ?? string.Empty)),
               ProductId);
        // Evaluated on every call, so the manifest client and stager see key rotations the relay
        // persists between polls without being rebuilt.
        IReadOnlyCollection<TrustedUpdateKey> DecisionKeys() => keySets.EffectiveReleaseKeys(trustedKeys);

        // THE key-set relay (UPDATE_REDESIGN.md §11.1.8): keeps the branch's signed
        // intermediate key set fresh, fetched out-of-band of the release decision, so the
        // deployment-side updater can anchor cold-start validation on a release whose key set
        // ROTATED since this server build was pinned.
        var keySetRelay = new KeySetRelay(http, keySets,
            Path.Combine(updatesRoot, "Requests"),
            _loggerFactory.CreateLogger<KeySetRelay>());
        var manifestClient = new ManifestClient(http, DecisionKeys, install,
            logger: _loggerFactory.CreateLogger<ManifestClient>());
        var stager = new UpdateStager(http, Path.Combine(updatesRoot, "Staging"), DecisionKeys,
            logger: _loggerFactory.CreateLogger<UpdateStager>());
        var trigger = new UpdateTrigger(new BackupServiceUpdateBackup(_scopeFactory,
                _loggerFactory.CreateLogger<BackupServiceUpdateBackup>()),
            new HostApplicationStopper(_lifetime),
            Path.Combine(updatesRoot, "Requests"),
            static () => DateTimeOffset.Now,
            logger: _loggerFactory.CreateLogger<UpdateTrigger>());

        // THE single rollback-watermark token source: ALL rollback-relevant state in this
        // module is READ from the updater's durable committed file; nothing here writes it.
        var acceptanceStore = new FileAcceptedSequenceStore(Path.Combine(updatesRoot, "highest-sequence.txt"));
        // Read on each call, so a commit the external updater makes while this process runs is
        // seen on the next check.
        var commitWatermarkPath = CommittedSequenceFile.PathUnder(dataRoot);
        long CommittedWatermark() => CommittedSequenceFile.Read(commitWatermarkPath);
        // read-only diagnostics: a triggered-but-never-committed sequence is SURFACED so an
        // operator can see "trigger fired, updater never acted".
        var (triggered, attempts) = acceptanceStore.ReadTriggered();
        // Only read here; a triggered sequence above the committed one means the hand-off fired
        // but the updater never committed it.
        var committed = CommittedWatermark();
        if (triggered > committed)
        {
            _logger.LogInformation(
                "Update state at startup: seq {Seq} triggered {Attempts}x but not committed (committed watermark {Committed} at {Path})",
                triggered, attempts, committed, commitWatermarkPath);
        }

        // THE update history/notification pipeline — a CLIENT of the already-homed recovery
        // records. Our own event log gets the lifecycle entries and the reader surfaces them
        // together with the updater's apply history.
        var eventsPath = Path.Combine(updatesRoot, "History", "server-events.jsonl");
        // The second argument is a byte size; 1_048_576 is 1 MiB.
        var eventLog = new FileUpdateHistorySink(eventsPath, 1_048_576);
        // The apply history sits under State, not History, because it is the updater's file read
        // alongside this server's own event log.
        var recordReader = new UpdateHistoryReader(eventsPath, Path.Combine(updatesRoot, "State", ApplyHistoryFileName));
        var reconciler = new UpdateHistoryReconciler(recordReader, eventLog,
            currentVersion: () => currentVersion,
            committedSequence: CommittedWatermark,
            logger: _loggerFactory.CreateLogger<UpdateHistoryReconciler>());

        var orchestrator = new UpdateOrchestrator(manifestClient, stager, trigger, new LicenseUpdateEntitlements(_entitlements),
            _availability, acceptanceStore,
            committedSequence: CommittedWatermark,
            currentVersion: () => currentVersion,
            options: options,
            logger: _loggerFactory.CreateLogger<UpdateOrchestrator>(),
            historySink: eventLog);
        // Scheduled runs and the visibility endpoints all go through this one
        // coordinator, so a manual run and a poll share one guard.
        var coordinator = new UpdateRunCoordinator(
            new OrchestratorLanes(orchestrator),
            new HostApplicationStopper(_lifetime),
            // a definitive terminal result is reconciled the moment it is recorded
            () => reconciler.Reconcile(),
            () => currentVersion,
            options,
            ManualStopDelay,
            logger: _loggerFactory.CreateLogger<UpdateRunCoordinator>(),
            // The updater's pending request file in Updates/Requests: while it is there, a second
            // apply is refused as already pending.
            pendingRequestPath: Path.Combine(updatesRoot, "Requests", RequestFileName));

        // wire the Server visibility endpoints to the SAME coordinator the supervised
        // scheduler drives — one lifecycle authority, an operator-triggered run reflected
        // the instant it starts
        _center.Attach(coordinator, recordReader, Endpoints.VersionEndpoints.ResolveBuildDate());
        // start-gate: the moment after startup is a start too
        reconciler.Reconcile();
        try
        {
            // Cancellation during warm-up exits without logging "stopped"; no cycle has run yet.
            await Task.Delay(Warmup, stoppingToken);
        }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Runs before the release check each cycle so the manifest is judged against the
                // freshest persisted key set; a relay failure is logged and the poll still
                // proceeds.
                var outcome = await keySetRelay.RelayAsync(options.ManifestUrl, stoppingToken);
                // Other outcomes are not logged, so unchanged key sets add no per-interval noise.
                if (outcome is KeySetRelayOutcome.Relayed or KeySetRelayOutcome.Rejected)
                    _logger.LogInformation("Update key set: {Outcome}", outcome);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Update key-set relay failed; will retry next interval"); }

            // gated on a real result; a skipped (guarded) run is silence, not a fake "nothing to do"
            try
            {
                var run = await coordinator.RunScheduledAsync(stoppingToken);
                // A skipped run carries no real result, so logging it would look like a genuine
                // "nothing to do".
                if (!run.Skipped) _logger.LogInformation("Update poll: {Outcome} {Detail}", run.Result.Outcome, run.Result.Detail);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Update poll failed; will retry next interval"); }

            // The interval counts from the end of a cycle, so a slow cycle pushes the next one
            // later rather than overlapping.
            try { await Task.Delay(options.PollInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
        _logger.LogInformation("Auto-update poller stopped");
    }

    /// <summary>Parse the offline fallback keys (base64); invalid entries are skipped.</summary>
    private IReadOnlyCollection<TrustedUpdateKey> LoadTrustedKeys()
    {
        var keys = new List<TrustedUpdateKey>();
        foreach (var section in _configuration.GetSection("Update:TrustedKeys").GetChildren())
        {
            var raw = section.Value;
            // Blank entries are skipped silently; only non-blank bad values warn.
            if (string.IsNullOrWhiteSpace(raw)) continue;
            try
            {
                var bytes = Convert.FromBase64String(raw.Trim());
                // A key decoding to any length but 32 bytes is dropped, e.g. a 33-byte value,
                // rather than failing the whole list.
                if (bytes.Length != 32)
                {
                    _logger.LogWarning("Ignoring trusted update key of wrong length ({Length} bytes)", bytes.Length);
                    continue;
                }
                keys.Add(TrustedUpdateKey.FromPublicKey(bytes));
            }
            catch (FormatException)
            {
                _logger.LogWarning("Ignoring malformed (non-base64) trusted update key");
            }
        }
        // May be empty; the caller treats zero keys as a reason to stay idle.
        return keys;
    }

    /// <summary>Deployment-configured manifest flavor; unknown values fall back to "server".</summary>
    private string ResolveFlavor()
    {
        var configured = _configuration["Update:Flavor"] ?? "server";
        // An unknown flavor becomes "server" instead of failing, so a typo quietly targets the
        // server manifest.
        return ManifestFlavors.IsKnown(configured) ? configured : "server";
    }

    /// <summary>Host .NET OS architecture identifier used to derive the manifest's x64/arm64 artifact id.</summary>
    private static string ResolveArch() => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture switch
    {
        System.Runtime.InteropServices.Architecture.X64 => "x64",
        System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
        _ => "x64",
    };
}
