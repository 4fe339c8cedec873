using Alnerio.Mediation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Setup;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// POS readiness gate. Every request that opts into the contract is
/// refused while a currently-required readiness requirement is
/// unsatisfied, so the client learns a sale cannot be made from the
/// gate itself rather than from a late hardware-level failure.
///
/// Availability is decided by IPosReadinessService.EvaluateRequiredAsync.
///
/// The exception carries the unsatisfied Critical keys as machine-
/// readable detail for the UI to localize and route.
/// </summary>
public sealed class PosReadinessBehavior<TRequest, TResponse>
    : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequirePosReady
{
    private readonly IPosReadinessService _readiness;

    public PosReadinessBehavior(IPosReadinessService readiness)
    {
        _readiness = readiness;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // Evaluated on every gated request, so a requirement that becomes unsatisfied mid-shift
        // blocks the next call.
        var report = await _readiness.EvaluateRequiredAsync(cancellationToken);

        if (!report.PosReady)
        {
            // Only Required unsatisfied keys are listed; the list can be empty if PosReady is
            // false for another reason.
            throw new PosNotReadyException(
                report.Requirements
                    .Where(r => r.Severity == Domain.Settings.RequirementSeverity.Required && !r.Satisfied)
                    .Select(r => r.Key)
                    .ToList());
        }

        return await next(cancellationToken);
    }
}
