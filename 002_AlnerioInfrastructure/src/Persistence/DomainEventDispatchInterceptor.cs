/*
 * Publishes aggregate domain events after a save completes. The async path collects every tracked
 * aggregate that has events, clears them, then publishes each event in order. The synchronous path
 * publishes nothing; it logs a warning with the event count and clears the events.
 */
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Persistence;

public class DomainEventDispatchInterceptor : SaveChangesInterceptor
{
    private readonly IPublisher _publisher;
    private readonly ILogger<DomainEventDispatchInterceptor> _logger;

    public DomainEventDispatchInterceptor(IPublisher publisher, ILogger<DomainEventDispatchInterceptor> logger)
    {
        _publisher = publisher;
        _logger = logger;
    }

    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        if (eventData.Context is not null)
        {
            await DispatchDomainEventsAsync(eventData.Context, cancellationToken);
        }
        return result;
    }

    public override int SavedChanges(
        SaveChangesCompletedEventData eventData,
        int result)
    {
        if (eventData.Context is not null)
        {
            var pending = eventData.Context.ChangeTracker.Entries<AggregateRoot>()
                .Where(e => e.Entity.DomainEvents.Count > 0)
                .Select(e => e.Entity)
                .ToList();

            if (pending.Count > 0)
            {
                _logger.LogWarning(
                    "Synchronous SaveChanges was called with {Count} pending domain events. " +
                    "Domain events are only dispatched via SaveChangesAsync. Use SaveChangesAsync to ensure domain events are published.",
                    pending.SelectMany(a => a.DomainEvents).Count());

                // Clearing here drops these events for good, so a later SaveChangesAsync will not
                // publish them.
                foreach (var aggregate in pending)
                    aggregate.ClearDomainEvents();
            }
        }

        return result;
    }

    private async Task DispatchDomainEventsAsync(DbContext context, CancellationToken ct)
    {
        var aggregates = context.ChangeTracker
            .Entries<AggregateRoot>()
            .Where(e => e.Entity.DomainEvents.Count > 0)
            .Select(e => e.Entity)
            .ToList();

        // Events are copied out and cleared before any publish. A handler that saves through the
        // same context therefore finds no leftover events, and no event is published twice.
        var events = aggregates.SelectMany(a => a.DomainEvents).ToList();
        foreach (var aggregate in aggregates)
            aggregate.ClearDomainEvents();

        foreach (var domainEvent in events)
        {
            // A throwing handler stops the loop. The remaining events are already cleared and are
            // not published, while the save itself has already completed.
            await _publisher.Publish<IDomainEvent>(domainEvent, ct);
        }
    }
}
