using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Entities;
using Alnerio.Mediation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// Defer-or-publish in one step: a caller that does not own the commit calls
/// <see cref="PublishOrDeferAsync"/>; the code that does own it lets
/// <see cref="DeferredEventsBehavior{TRequest,TResponse}"/> release the log
/// once that commit succeeds.
/// </summary>
public sealed class DeferredEvents
{
    private readonly ITenantDbContext _db;
    private readonly DeferredEventLog _log;
    private readonly TimeProvider _clock;
    private readonly IPublisher _publisher;
    private readonly ILogger<DeferredEvents> _logger;

    public DeferredEvents(
        ITenantDbContext db,
        DeferredEventLog log,
        TimeProvider clock,
        IPublisher publisher,
        ILogger<DeferredEvents> logger)
    {
        _db        = db;
        _log       = log;
        _clock     = clock;
        _publisher = publisher;
        _logger    = logger;
    }

    /// <summary>True while a transaction is open: the event has to wait for its commit.</summary>
    public bool MustDefer => _db.Database.CurrentTransaction is not null;

    /// <summary>Forgets a row that has already been dispatched.</summary>
    public void Dispatched(Guid id) => _log.Remove(id);

    /// <summary>Stores the payload in the caller's transaction and returns the row's id.</summary>
    public async Task<Guid> WriteAsync(IDeferredPayload payload, CancellationToken ct)
    {
        // Kind and version come from the payload type, so the stored row can be decoded by the
        // matching handler later.
        var (kind, version) = DeferredEventCodec.KindOf(payload);
        var row = DeferredEvent.Create(
            payload.Scope.TenantId, kind, version, payload.TicketId,
            DeferredEventCodec.Serialize(payload), _clock.GetUtcNow().UtcDateTime);
        _db.DeferredEvents.Add(row);
        // Saving inside the caller's open transaction makes the row commit or roll back with the
        // caller's work.
        await _db.SaveChangesAsync(ct);
        // Recorded only after the save succeeds, so a failed save leaves no id to dispatch.
        _log.Written(payload.Scope.TenantId, row.Id);
        _logger.LogDebug("Deferred {Kind} for ticket {TicketId} until the caller's commit ({RowId})",
            kind, payload.TicketId, row.Id);
        return row.Id;
    }

    /// <summary>Publishes the event right away, or records it in the caller's transaction.</summary>
    public async Task PublishOrDeferAsync(IDeferredEventPayload payload, CancellationToken ct)
    {
        // Inside a transaction the event must wait; publishing now could act on work that later
        // rolls back.
        if (MustDefer)
        {
            await WriteAsync(payload, ct);
            return;
        }
        try
        {
            await _publisher.Publish<IRuleEvent>(payload.ToEvent(), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // No transaction and the work is already committed: the command's
            // result survives. Cancellation still reaches the caller.
            _logger.LogError(ex, "Rule engine event {Type} failed for ticket {TicketId}, proceeding",
                payload.GetType().Name, payload.TicketId);
        }
    }
}

/// <summary>
/// The rows written during one command. The outermost command releases them
/// in its behavior; a row dispatched earlier is taken out with
/// <see cref="Remove"/>.
/// </summary>
public sealed class DeferredEventLog
{
    private readonly List<(Guid Tenant, Guid Id)> _written = [];

    /// <summary>
    /// How many command behaviors are on the stack.
    /// </summary>
    public int Depth { get; set; }

    /// <summary>
    /// Records a written row to dispatch after the outermost commit. <paramref name="tenantId"/>
    /// is carried beside the id.
    /// </summary>
    public void Written(Guid tenantId, Guid id) => _written.Add((tenantId, id));

    /// <summary>Forgets a row that has been handled already.</summary>
    public void Remove(Guid id) => _written.RemoveAll(row => row.Id == id);

    /// <summary>
    /// Hands over and clears the written ids.
    /// </summary>
    public IReadOnlyList<(Guid Tenant, Guid Id)> Take()
    {
        var ids = _written.ToList();
        _written.Clear();
        return ids;
    }

    /// <summary>True once a row has been written this command.</summary>
    public bool HasWritten => _written.Count > 0;
}

/// <summary>
/// Releases the log once the outermost command has finished and no
/// transaction is open any more.
/// </summary>
public sealed class DeferredEventsBehavior<TRequest, TResponse>(
    DeferredEventLog log,
    IServiceProvider services,
    DeferredEventDispatcher dispatcher) : IPipelineBehavior<TRequest, TResponse>
{
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken ct)
    {
        // Depth counts nested commands sharing this log; only the call that brings it back to zero
        // may release or clear.
        log.Depth++;
        TResponse response;
        try
        {
            response = await next(ct);
        }
        catch
        {
            // The failed command's transaction rolled back: its rows left
            // with it. Only the outermost failure clears the log.
            log.Depth--;
            // An inner failure leaves the log alone, because the outer command may still catch it
            // and commit rows written earlier.
            if (log.Depth == 0)
                log.Take();
            throw;
        }
        // Decremented outside the try so a failure in next is counted only once, in the catch.
        log.Depth--;

        // Only the outermost command releases, and only once no transaction
        // is open.
        if (log.Depth == 0 && log.HasWritten &&
            services.GetRequiredService<ITenantDbContext>().Database.CurrentTransaction is null)
        {
            // Take clears the log before dispatch, so a later command does not dispatch these rows
            // again.
            await dispatcher.DispatchAsync(log.Take(), ct);
        }

        return response;
    }
}
