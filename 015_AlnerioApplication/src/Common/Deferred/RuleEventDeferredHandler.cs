using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// Replays a recorded rule event: republish the recorded <see cref="IRuleEvent"/>.<br/>
/// <see cref="HandleAsync"/> propagates a failed publish (so the outbox
/// records the attempt Failed); <see cref="OnFailedAsync"/> is a deliberate
/// no-op — there is no compensation for a replayed event.
/// </summary>
public sealed class RuleEventDeferredHandler : IDeferredEventHandler
{
    /// <summary>
    /// The kind is supplied at construction, so one class can serve several rule-event kinds, each
    /// registered under its own name.
    /// </summary>
    private readonly string _kind;
    public RuleEventDeferredHandler(string kind) => _kind = kind;

    public string Kind => _kind;

    /// <summary>
    /// Publishes the recorded event via <see cref="IPublisher"/> and converts
    /// any captured rule failure into an exception so the outbox records the
    /// attempt as <c>Failed</c>.
    /// </summary>
    public async Task HandleAsync(IDeferredPayload payload, IServiceProvider services, CancellationToken ct)
    {
        var publisher = services.GetRequiredService<IPublisher>();

        // Throws InvalidCastException when the payload is not an IDeferredEventPayload; the outbox
        // then sees a failed attempt.
        var @event = ((IDeferredEventPayload)payload).ToEvent();
        await publisher.Publish<IRuleEvent>(@event, ct);
        // Resolved after Publish so it reads the failures recorded during this publish; publishing
        // alone does not surface a rule failure.
        var failures  = services.GetRequiredService<RuleDispatchFailures>();
        // Turns a captured rule failure into an exception, which is what marks the replay Failed.
        failures.EnsureSuccessful();
    }

    /// <summary>
    /// Intentionally a no-op: a failed replay of a rule event has nothing
    /// to compensate.
    /// </summary>
    public Task OnFailedAsync(IDeferredPayload payload, IServiceProvider services, Exception error, CancellationToken ct)
        => Task.CompletedTask;
}
