using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Telemetry;

namespace Alnerio.Api.Workers;

/// <summary>
/// Drains the telemetry outbox to the usage collector: a first pass a minute after start, then
/// every fifteen minutes. Does nothing while the sender is off (no collector configured).
/// </summary>
public sealed class TelemetryFlushWorker : BackgroundService
{
    public static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan Tick = TimeSpan.FromMinutes(15);

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<TelemetryFlushWorker> _logger;

    public TelemetryFlushWorker(IServiceScopeFactory scopes, ILogger<TelemetryFlushWorker> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(InitialDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RunOnceAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Telemetry flush failed; the outbox is retried on the next pass");
                }
                await Task.Delay(Tick, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down.
        }
    }

    /// <summary>One pass over the outbox, outside the schedule; it owns its own scope.</summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ITelemetrySender>();
        if (!sender.IsEnabled)
            return;
        var db = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();
        await new TelemetryFlushService(db, sender, () => DateTime.UtcNow).FlushOnceAsync(ct);
    }
}
