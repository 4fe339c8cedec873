namespace Alnerio.RuleEngine.Engine;

using Alnerio.Domain.Common;
using Alnerio.Mediation;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Forwards events to the rule engine handler.
/// This generic handler registers for a specific event type and forwards it to the RuleEngineHandler.
/// </summary>
/// <typeparam name="TEvent">The event type this forwarder handles.</typeparam>
public class RuleEventForwarder<TEvent> : INotificationHandler<TEvent>
    where TEvent : IRuleEvent
{
    /// <summary>
    /// One shared handler serves every closed event type; each TEvent gets its own forwarder
    /// registration, and all of them feed the same handler.
    /// </summary>
    private readonly RuleEngineHandler _handler;

    /// <summary>
    /// Initializes a new instance of the <see cref="RuleEventForwarder{TEvent}"/> class.
    /// </summary>
    /// <param name="handler">The rule engine handler to forward events to.</param>
    public RuleEventForwarder(RuleEngineHandler handler)
    {
        _handler = handler;
    }

    /// <summary>
    /// Handles the notification by forwarding it to the rule engine handler.
    /// </summary>
    /// <param name="notification">The event notification.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public Task Handle(TEvent notification, CancellationToken ct)
    {
        // The handler's task is returned without awaiting it. Exceptions and cancellation
        // therefore surface to the notification publisher exactly as the handler raises them.
        return _handler.Handle(notification, ct);
    }
}
