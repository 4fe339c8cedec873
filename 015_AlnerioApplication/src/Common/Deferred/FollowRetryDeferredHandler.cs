/*
 * Registers the FollowRetry kind for deferred replay: the stored payload is cast to
 * FollowRetryPayloadV1 and passed to a TicketStatusFollow resolved from the supplied service
 * provider, both to retry the work and to record a failed attempt.
 */
using Alnerio.Application.Automation.StatusGroups;
using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// Replays <see cref="FollowRetryPayloadV1"/> via
/// <see cref="TicketStatusFollow"/>. <see cref="OnFailedAsync"/>
/// delegates to <see cref="TicketStatusFollow.RecordDeferredFailureAsync"/>
/// to record the failure.
/// </summary>
public sealed class FollowRetryDeferredHandler : IDeferredEventHandler
{
    public string Kind => "FollowRetry";

    /// <summary>
    /// The cast throws if a payload of another type reaches this kind.
    /// </summary>
    public Task HandleAsync(IDeferredPayload payload, IServiceProvider services, CancellationToken ct)
        => services.GetRequiredService<TicketStatusFollow>().RetryDeferredAsync((FollowRetryPayloadV1)payload, ct);

    public Task OnFailedAsync(IDeferredPayload payload, IServiceProvider services, Exception error, CancellationToken ct)
        => services.GetRequiredService<TicketStatusFollow>()
                   .RecordDeferredFailureAsync((FollowRetryPayloadV1)payload, error, ct);
}
