/*
 * Runs one stored rule action when its deferred "RuleAction" row is dispatched. It rebuilds the
 * event from the payload and finds the handler registered under the action type. The handler runs
 * inside RuleEngineHandler.RunQueuedAsync, which receives the stored depth, ancestors and rule id.
 * Every run, whether it succeeds or fails, is passed to an optional execution recorder as a
 * FireAndForget outcome.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.RuleEngine.Abstractions;
using Alnerio.RuleEngine.Engine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace Alnerio.Application.Common.Deferred;

public sealed class RuleActionDeferredHandler : IDeferredEventHandler
{
    /// <summary>
    /// The test callback runs only after execution and the dispatch-failure check have both
    /// completed without throwing.
    /// </summary>
    private static readonly TestHook<Action> AfterExecuteHook = new();
    internal static Action? AfterExecuteForTests { get => AfterExecuteHook.Value; set => AfterExecuteHook.Value = value; }

    public string Kind => "RuleAction";

    public async Task HandleAsync(IDeferredPayload payload, IServiceProvider services, CancellationToken ct)
    {
        var p = (RuleActionPayloadV1)payload;
        IRuleEvent source = p.ToEvent();
        var queued = p.Action;
        var watch = Stopwatch.StartNew();
        Exception? failure = null;
        try
        {
            // The depth and ancestor rule ids come from the payload, so the queued run sees the
            // same recursion context as the one that enqueued it.
            await RuleEngineHandler.RunQueuedAsync(p.Depth, p.Ancestors, queued.RuleId, async () =>
            {
                var handler = services.GetKeyedService<IRuleActionHandler>(queued.ActionType)
                    ?? throw new InvalidOperationException($"No handler for durable action '{queued.ActionType}'.");
                // Never let a queue replay run a synchronous operation.
                if (handler.RequiresSynchronousExecution)
                    throw new InvalidOperationException("This action must execute synchronously and cannot be replayed from a queue.");
                var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger($"RuleAction.{queued.ActionType}");
                await handler.ExecuteAsync(new RuleActionContext(source, queued.Parameters,
                    services, logger, queued.RuleId), ct);
                // Failures collected during dispatch are raised here, so an action whose handler
                // returned normally can still be recorded as Failed.
                services.GetRequiredService<RuleDispatchFailures>().EnsureSuccessful();
                AfterExecuteHook.Take()?.Invoke();
            });
        }
        catch (Exception ex) { failure = ex; throw; }
        finally
        {
            // Without a registered recorder, nothing is recorded and the outcome is known only
            // through the rethrown exception.
            var recorder = services.GetService<IRuleExecutionRecorder>();
            if (recorder is not null)
            {
                // The elapsed time covers handler lookup, execution and the failure check,
                // truncated from long to int milliseconds.
                var elapsed = (int)watch.ElapsedMilliseconds;
                await recorder.RecordAsync(source, new[] { new RuleExecutionRecord(
                    queued.RuleId, queued.RuleName, p.EventType, failure is null,
                    new[] { new RuleActionOutcome(queued.ActionType, "FireAndForget",
                        failure is null ? "Success" : "Failed", elapsed, failure?.Message,
                        failure is null ? null : RuleActionErrors.CodeOf(failure), null) },
                    failure?.Message, elapsed, false, false) }, ct);
            }
        }
    }

    /// <summary>
    /// Final failure needs no extra handling here, because each attempt has already been recorded
    /// in HandleAsync.
    /// </summary>
    public Task OnFailedAsync(IDeferredPayload payload, IServiceProvider services, Exception error, CancellationToken ct)
        => Task.CompletedTask;
}
