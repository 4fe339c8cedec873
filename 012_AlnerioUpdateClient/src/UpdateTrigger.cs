using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.Update.Client;

/// <summary>
/// The atomic trigger. Ordering is the load-bearing invariant:
/// <c>Backup.TryBackupAsync</c> (must succeed) happens BEFORE the request file is
/// written, which happens BEFORE <c>Stopper.Stop()</c>. Reversing any of these
/// yields a detached runner updating on unbacked-up state.
/// </summary>
public sealed class UpdateTrigger
{
    private const string RequestFileName = "update-request.json";

    private readonly IUpdateBackup _backup;
    private readonly IApplicationStopper _stopper;
    private readonly string _requestDir;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ILogger<UpdateTrigger> _logger;

    public UpdateTrigger(
        IUpdateBackup backup,
        IApplicationStopper stopper,
        string requestDir,
        Func<DateTimeOffset>? clock = null,
        ILogger<UpdateTrigger>? logger = null)
    {
        _backup = backup ?? throw new ArgumentNullException(nameof(backup));
        _stopper = stopper ?? throw new ArgumentNullException(nameof(stopper));
        _requestDir = Path.GetFullPath(requestDir ?? throw new ArgumentNullException(nameof(requestDir)));
        // Local time, so the maintenance hour is compared against the machine's wall clock, not
        // UTC.
        _clock = clock ?? (() => DateTimeOffset.Now);
        _logger = logger ?? NullLogger<UpdateTrigger>.Instance;
    }

    /// <summary>
    /// Overload without a mode (no <see cref="TriggerMode.Manual"/> escape): the
    /// pure maintenance-window check.
    /// </summary>
    public Task<TriggerResult> TriggerAsync(StagedUpdate staged, int maintenanceWindowHour, CancellationToken ct)
        => TriggerAsync(staged, maintenanceWindowHour, TriggerMode.Scheduled, ct);

    /// <summary>
    /// Scheduled installs run only in the <paramref name="maintenanceWindowHour"/>,
    /// unless the manifest <c>Kind</c> is a security build, which bypasses the window
    /// check; Manual installs bypass it for every kind.
    /// </summary>
    public async Task<TriggerResult> TriggerAsync(
        StagedUpdate staged,
        int maintenanceWindowHour,
        TriggerMode mode,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(staged);

        // Exact, case-sensitive match on the kind string.
        var isSecurityBuild = string.Equals(staged.Manifest.Kind, "security", StringComparison.Ordinal);
        var hour = _clock().Hour;

        // The window is one whole clock hour: hour 2 matches 02:00 through 02:59.
        if (mode == TriggerMode.Scheduled && !isSecurityBuild && hour != maintenanceWindowHour)
        {
            _logger.LogDebug(
                "Update {Version} deferred: hour {Hour} is not the maintenance window {Window}",
                staged.Manifest.Version, hour, maintenanceWindowHour);
            return TriggerResult.Deferred($"outside maintenance window (hour {hour} != {maintenanceWindowHour})");
        }

        bool backedUp;
        try
        {
            // A throwing backup is treated the same as a failed one: nothing has been written yet,
            // so aborting leaves no request behind.
            backedUp = await _backup.TryBackupAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pre-update backup threw; aborting update {Version}", staged.Manifest.Version);
            return TriggerResult.Aborted("pre-update backup threw: " + ex.Message);
        }

        if (!backedUp)
        {
            _logger.LogError("Pre-update backup failed; aborting update {Version} before any mutation", staged.Manifest.Version);
            return TriggerResult.Aborted("pre-update backup failed");
        }

        // Created only after a successful backup so no aborted attempt leaves request state
        // behind.
        Directory.CreateDirectory(_requestDir);

        var manifest = staged.Manifest;
        var request = new UpdateRequest
        {
            // Outcome de-dup key: binds the runner's result to exactly this manifest.
            UpdateId = $"{manifest.ProductId}-{manifest.Version}-seq{manifest.ReleaseSequence}",
            SignedManifestPath = staged.SignedManifestPath
        };

        var requestPath = Path.Combine(_requestDir, RequestFileName);

        // Write to a same-volume temp file then move over any existing request, so
        // a crash can't leave a half-written request visible, and a request that
        // was never consumed (runner didn't start) is reliably overwritten by a
        // newer one instead of racing a File.Delete against a runner that may not
        // be running yet.
        var tempPath = Path.Combine(_requestDir, RequestFileName + ".tmp");
        try
        {
            await File.WriteAllTextAsync(tempPath, request.ToJson(), ct).ConfigureAwait(false);

            if (File.Exists(requestPath))
            {
                _logger.LogWarning(
                    "Replacing an unconsumed update request at {Path}",
                    requestPath);
            }

            // Overwrite replaces an unconsumed older request; the warning above records that it
            // happened.
            File.Move(tempPath, requestPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Could not write update request; aborting update {Version}", staged.Manifest.Version);
            return TriggerResult.Aborted("could not write update request: " + ex.Message);
        }

        // Best-effort liveness proof: a fresh write lets a slow-start runner tell a
        // live trigger from a stale one without consulting the process observer.
        try
        {
            File.SetLastWriteTimeUtc(requestPath, DateTime.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Freshness stamp failed; the request itself is already written.
        }

        if (mode == TriggerMode.Scheduled)
        {
            _logger.LogInformation(
                "Triggering update {Version} (seq {Seq}) [Scheduled]; requesting application stop",
                manifest.Version, manifest.ReleaseSequence);
            // Runs last, after the request file is in place, so the stopped application always
            // leaves a request for the runner.
            _stopper.Stop();
        }
        else
        {
            // Manual path: the caller owns the stop, so the trigger does not stop the
            // application itself.
            _logger.LogInformation(
                "Triggering update {Version} (seq {Seq}) [Manual]; stop deferred to caller",
                manifest.Version, manifest.ReleaseSequence);
        }

        // Manual mode returns Triggered without stopping; the caller must stop the application for
        // the runner to proceed.
        return TriggerResult.Triggered(requestPath);
    }
}
