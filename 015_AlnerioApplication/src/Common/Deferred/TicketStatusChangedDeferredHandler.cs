using Alnerio.Application.Notifications;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// Replays <see cref="TicketStatusChangedPayloadV1"/>: push to the staff
/// UI channel, then republish the recorded <see cref="IRuleEvent"/>.<br/>
/// <see cref="HandleAsync"/> wraps the push in its own try/catch (push is
/// best-effort), then publishes so a rule failure propagates and the
/// outbox marks this attempt Failed.<br/>
/// <see cref="OnFailedAsync"/> is a deliberate no-op: the push is
/// best-effort, there is no compensation.
/// </summary>
public sealed class TicketStatusChangedDeferredHandler : IDeferredEventHandler
{
    public string Kind => "TicketStatusChanged";

    public async Task HandleAsync(IDeferredPayload payload, IServiceProvider services, CancellationToken ct)
    {
        var p       = (TicketStatusChangedPayloadV1)payload;

        // The push is best-effort: any failure other than cancellation is only logged, so the rule
        // event below is still published.
        try
        {
            var push    = services.GetRequiredService<IUserNotificationService>();
            await push.SendTicketStatusChangedAsync(
                p.Scope.TenantId,
                new TicketStatusChangedNotification(
                    p.TicketGuid, p.Scope.BranchId, p.GroupId, p.StateId,
                    p.GroupCode, p.Code, p.ChangedAt),
                ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            services.GetRequiredService<ILogger<TicketStatusChangedDeferredHandler>>()
                .LogWarning(ex, "Status push failed for ticket {TicketId}", p.TicketGuid);
        }

        // Publish runs after the push and outside the try, so a rule failure propagates to the
        // outbox and is never swallowed.
        var publisher = services.GetRequiredService<IPublisher>();
        await publisher.Publish<IRuleEvent>(p.ToEvent(), ct);
        // Checked after Publish; without this call a failed rule would leave the attempt looking
        // successful.
        var failures  = services.GetRequiredService<RuleDispatchFailures>();
        failures.EnsureSuccessful();
    }

    /// <summary>
    /// Intentionally a no-op: the staff push is best-effort;
    /// a failed status-change replay has nothing to compensate.
    /// </summary>
    public Task OnFailedAsync(IDeferredPayload payload, IServiceProvider services, Exception error, CancellationToken ct)
        => Task.CompletedTask;
}
