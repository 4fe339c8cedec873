using Alnerio.Domain.Common;

namespace Alnerio.Application.Common.Deferred;

/// <summary>A payload stored in the deferred-event log and run after the request commits.</summary>
public interface IDeferredPayload
{
    DeferredScope Scope { get; }
    Guid? TicketId { get; }
}

/// <summary>A deferred payload that publishes a rule event.</summary>
public interface IDeferredEventPayload : IDeferredPayload
{
    IRuleEvent ToEvent();
}

/// <summary>Runs the deferred payloads of one kind.</summary>
public interface IDeferredEventHandler
{
    string Kind { get; }
    Task HandleAsync(IDeferredPayload payload, IServiceProvider services, CancellationToken ct);
    Task OnFailedAsync(IDeferredPayload payload, IServiceProvider services, Exception error, CancellationToken ct);
}
