namespace Alnerio.Mediation;

/// <summary>Marker shared by every request, with or without a result.</summary>
public interface IBaseRequest
{
}

/// <summary>A request answered by exactly one handler with a <typeparamref name="TResponse"/>.</summary>
public interface IRequest<out TResponse> : IBaseRequest
{
}

/// <summary>A request with no result; it travels through the pipeline as <see cref="Unit"/>.</summary>
public interface IRequest : IRequest<Unit>
{
}

/// <summary>Handles one request type.</summary>
public interface IRequestHandler<in TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Handles a request with no result. A handler may implement either <c>Task Handle</c> or
/// <c>Task&lt;Unit&gt; Handle</c>; each shape is the default of the other.
/// </summary>
public interface IRequestHandler<in TRequest> : IRequestHandler<TRequest, Unit>
    where TRequest : IRequest<Unit>
{
    new Task Handle(TRequest request, CancellationToken cancellationToken)
        => ((IRequestHandler<TRequest, Unit>)this).Handle(request, cancellationToken);

    async Task<Unit> IRequestHandler<TRequest, Unit>.Handle(TRequest request, CancellationToken cancellationToken)
    {
        await Handle(request, cancellationToken);
        return Unit.Value;
    }
}

/// <summary>The result of a request that returns nothing.</summary>
public readonly record struct Unit
{
    public static readonly Unit Value = default;
}
