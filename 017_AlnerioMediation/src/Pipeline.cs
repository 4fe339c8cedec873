namespace Alnerio.Mediation;

/// <summary>The rest of the pipeline: the next behaviour, or the handler itself.</summary>
public delegate Task<TResponse> RequestHandlerDelegate<TResponse>(CancellationToken cancellationToken = default);

/// <summary>
/// Wraps the handling of a request. Behaviours nest in the order they were added with
/// <see cref="MediationBuilder.AddOpenBehavior"/>, the first added being the outermost.
/// </summary>
public interface IPipelineBehavior<in TRequest, TResponse>
{
    Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken);
}
