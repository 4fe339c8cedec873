using Alnerio.Mediation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// The sales companion to <see cref="PosReadinessBehavior{TRequest,TResponse}"/>.
/// </summary>
/// <remarks>
/// <para>
/// That behavior enforces the <em>policy</em> — configured requirements.
/// This one enforces the current sales authorization: a sale-originating
/// request is refused unless sales are currently allowed.
/// </para>
/// </remarks>
public sealed class SalesAuthorizationBehavior<TRequest, TResponse>
    : IPipelineBehavior<TRequest, TResponse>
    where TRequest : ISaleOriginatingCommand
{
    private readonly ISalesAuthorization _authorization;

    public SalesAuthorizationBehavior(ISalesAuthorization authorization)
    {
        _authorization = authorization;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // Read once, so the decision, reason and times in the exception describe the same state.
        var view = _authorization.Current;
        // Sales run while licensed or in trial; anything else refuses, including any decision added later.
        if (view.Decision is not (SalesAuthorizationDecision.Allowed or SalesAuthorizationDecision.InTrial))
            throw new SalesBlockedException(view.ReasonCode, view.BlockedSinceUtc, view.ExpiresAtUtc);

        return await next(cancellationToken);
    }
}
