using Alnerio.Mediation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// Refuses the intent to put a sellable line on a ticket while sales are
/// blocked — but only for work <em>created after</em> the block began.
/// </summary>
/// <remarks>
/// <para>
/// A line added to a ticket created before the block began is let through,
/// so the cashier can complete a sale already rung up. When the creation
/// time or the start of the block cannot be established the fallback is
/// refusal.
/// </para>
/// </remarks>
public sealed class SaleLineAuthorizationBehavior<TRequest, TResponse>
    : IPipelineBehavior<TRequest, TResponse>
    where TRequest : ISaleLineAddingCommand
{
    private readonly ISalesAuthorization _authorization;
    private readonly ISaleOriginationInspector _inspector;

    public SaleLineAuthorizationBehavior(
        ISalesAuthorization authorization,
        ISaleOriginationInspector inspector)
    {
        _authorization = authorization;
        _inspector = inspector;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // When sales are allowed no ticket lookup is made.
        var view = _authorization.Current;
        if (view.Decision is SalesAuthorizationDecision.Allowed or SalesAuthorizationDecision.InTrial)
            return await next(cancellationToken);

        var ticketCreatedAtUtc = await _inspector.GetTicketCreatedAtUtcAsync(
            request.TicketId, cancellationToken);

        // Through only when both times are known and the ticket predates the block strictly; a
        // ticket created at the exact block instant, or either time missing, is refused.
        if (ticketCreatedAtUtc.HasValue
            && view.BlockedSinceUtc.HasValue
            && ticketCreatedAtUtc.Value < view.BlockedSinceUtc.Value)
        {
            return await next(cancellationToken);
        }

        throw new SalesBlockedException(view.ReasonCode, view.BlockedSinceUtc, view.ExpiresAtUtc);
    }
}
