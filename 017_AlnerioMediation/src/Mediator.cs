using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Mediation;

/// <summary>Sends a request to its single handler through the pipeline behaviours.</summary>
public interface ISender
{
    Task<TResponse> Send<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default);
}

/// <summary>Delivers a notification to every handler registered for its runtime type.</summary>
public interface IPublisher
{
    Task Publish<TNotification>(TNotification notification, CancellationToken cancellationToken = default)
        where TNotification : INotification;
}

public interface IMediator : ISender, IPublisher
{
}

/// <summary>
/// Resolves handlers and behaviours from the current service scope. Dispatch goes by the
/// runtime type of the request or notification, so a notification published through one of its
/// interfaces (<c>Publish&lt;IDomainEvent&gt;</c>) still reaches the handlers of its own type.
/// Handlers declared for an interface are reached through an open generic handler of the
/// concrete type: every rule event reaches <c>RuleEngineHandler</c> once, through
/// <c>RuleEventForwarder&lt;TEvent&gt;</c>.
/// </summary>
public sealed class Mediator : IMediator
{
    private static readonly ConcurrentDictionary<(Type Request, Type Response), RequestDispatcher> RequestDispatchers = new();
    private static readonly ConcurrentDictionary<Type, NotificationDispatcher> NotificationDispatchers = new();

    private readonly IServiceProvider _services;

    public Mediator(IServiceProvider services)
    {
        _services = services;
    }

    public Task<TResponse> Send<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var dispatcher = RequestDispatchers.GetOrAdd((request.GetType(), typeof(TResponse)), static key =>
            (RequestDispatcher)Activator.CreateInstance(
                typeof(RequestDispatcher<,>).MakeGenericType(key.Request, key.Response))!);
        return ((RequestDispatcher<TResponse>)dispatcher).Send(request, _services, cancellationToken);
    }

    public Task Publish<TNotification>(TNotification notification, CancellationToken cancellationToken = default)
        where TNotification : INotification
    {
        ArgumentNullException.ThrowIfNull(notification);
        var dispatcher = NotificationDispatchers.GetOrAdd(notification.GetType(), static type =>
            (NotificationDispatcher)Activator.CreateInstance(
                typeof(NotificationDispatcher<>).MakeGenericType(type))!);
        return dispatcher.Publish(notification, _services, cancellationToken);
    }

    private abstract class RequestDispatcher
    {
    }

    private abstract class RequestDispatcher<TResponse> : RequestDispatcher
    {
        public abstract Task<TResponse> Send(object request, IServiceProvider services, CancellationToken ct);
    }

    private sealed class RequestDispatcher<TRequest, TResponse> : RequestDispatcher<TResponse>
        where TRequest : IRequest<TResponse>
    {
        public override Task<TResponse> Send(object request, IServiceProvider services, CancellationToken ct)
        {
            var typed = (TRequest)request;
            var handler = services.GetService<IRequestHandler<TRequest, TResponse>>()
                ?? throw new InvalidOperationException($"No handler is registered for {typeof(TRequest).FullName}.");

            // Behaviours come back in registration order; wrapping from the last one inwards makes
            // the first registered the outermost. A behaviour that calls next() without a token
            // passes the caller's token on.
            RequestHandlerDelegate<TResponse> next = token => handler.Handle(typed, Pick(token, ct));
            foreach (var behavior in services.GetServices<IPipelineBehavior<TRequest, TResponse>>().Reverse())
            {
                var inner = next;
                next = token => behavior.Handle(typed, inner, Pick(token, ct));
            }

            return next(ct);
        }

        private static CancellationToken Pick(CancellationToken given, CancellationToken caller)
            => given.CanBeCanceled ? given : caller;
    }

    private abstract class NotificationDispatcher
    {
        public abstract Task Publish(object notification, IServiceProvider services, CancellationToken ct);
    }

    private sealed class NotificationDispatcher<TNotification> : NotificationDispatcher
        where TNotification : INotification
    {
        public override async Task Publish(object notification, IServiceProvider services, CancellationToken ct)
        {
            var typed = (TNotification)notification;
            // One call per handler class: the open generic registration and an explicit closed
            // registration of the same handler resolve to the same class.
            var handlers = services.GetServices<INotificationHandler<TNotification>>()
                .DistinctBy(h => h.GetType());
            foreach (var handler in handlers)
                await handler.Handle(typed, ct);
        }
    }
}
