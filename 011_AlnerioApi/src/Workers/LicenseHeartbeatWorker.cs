using Alnerio.Licensing;

namespace Alnerio.Api.Workers;

/// <summary>
/// Refreshes both licence providers every hour while the host runs, so that a long session
/// re-evaluates its licence state between requests.
/// </summary>
public sealed class LicenseHeartbeatWorker : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private readonly LicenseStateProvider _license;
    private readonly TrialStateProvider _trial;
    private readonly ILogger<LicenseHeartbeatWorker> _logger;

    public LicenseHeartbeatWorker(LicenseStateProvider license, TrialStateProvider trial, ILogger<LicenseHeartbeatWorker> logger)
    {
        _license = license;
        _trial = trial;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("License heartbeat started (interval {Interval})", Interval);
        // The first refresh happens one Interval after start, not at start; the providers hold
        // whatever state they had until then.
        using var timer = new PeriodicTimer(Interval);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // False means the timer was disposed, which ends the loop like cancellation.
                if (!await timer.WaitForNextTickAsync(ct))
                {
                    break;
                }

                // Trial refresh runs only if the licence refresh did not throw; a throw skips it
                // for that tick.
                _license.Refresh();
                _trial.Refresh();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // One failed tick must not kill the heartbeat for the rest of the session.
                _logger.LogWarning(ex, "License heartbeat tick failed; continuing");
            }
        }

        _logger.LogInformation("License heartbeat stopped");
    }
}
