/*
 * Runs fire-and-forget work items one at a time on a background loop, giving each its own DI
 * scope. Enqueue writes into a bounded channel. StartAsync starts ProcessQueueAsync with a token
 * linked to the host's. StopAsync completes the writer, cancels that token and awaits the loop. A
 * failing item is logged and the loop moves on.
 */
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.RuleEngine.Engine;

public class BackgroundActionQueue(
    IServiceScopeFactory scopeFactory,
    ILogger<BackgroundActionQueue> logger) : IBackgroundActionQueue, IHostedService
{
    /// <summary>
    /// Holds at most 100 pending items; when it is full, a write evicts the oldest queued item
    /// instead of waiting.
    /// </summary>
    private readonly Channel<Func<IServiceProvider, CancellationToken, Task>> _channel =
        Channel.CreateBounded<Func<IServiceProvider, CancellationToken, Task>>(new BoundedChannelOptions(100)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });

    private Task? _processingTask;
    private CancellationTokenSource? _cts;

    public void Enqueue(Func<IServiceProvider, CancellationToken, Task> workItem)
    {
        if (!_channel.Writer.TryWrite(workItem))
        {
            logger.LogWarning("Background action queue is full; work item was dropped");
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _processingTask = ProcessQueueAsync(_cts.Token);
        logger.LogInformation("BackgroundActionQueue started");
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _channel.Writer.TryComplete();
        _cts?.Cancel();
        if (_processingTask is not null)
        {
            // Cancelling makes ReadAllAsync throw OperationCanceledException, which is swallowed
            // here, so items still queued at stop may not run.
            try { await _processingTask; }
            catch (OperationCanceledException) { }
        }
        logger.LogInformation("BackgroundActionQueue stopped");
    }

    private async Task ProcessQueueAsync(CancellationToken ct)
    {
        await foreach (var workItem in _channel.Reader.ReadAllAsync(ct))
        {
            try
            {
                // A fresh scope per item keeps scoped services from leaking between items, and it
                // is disposed once the item finishes or fails.
                using var scope = scopeFactory.CreateScope();
                await workItem(scope.ServiceProvider, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Background action failed");
            }
        }
    }
}
