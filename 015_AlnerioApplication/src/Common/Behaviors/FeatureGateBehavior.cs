using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Mediation;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// Rejects feature-gated commands when the tenant has the feature turned off. The feature state
/// is read through the IFeatureStatus port on every call. Annotated commands only (marker
/// interface).
/// </summary>
public sealed class FeatureGateBehavior<TRequest, TResponse>(IFeatureStatus features) : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequireFeature
{
    /// <summary>Throws FEATURE_DISABLED if the required feature is off; otherwise proceeds.</summary>
    /// <returns>The next handler's response (the gate is transparent when the feature is on)</returns>
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        // The where constraint confines this behavior to IRequireFeature requests, so no other
        // requests pass through this gate.
        var featureName = request.RequiredFeature;

        // The flag is checked on every call before the handler runs, so a disabled feature causes
        // no side effects. A failure inside IsOnAsync propagates rather than letting the command
        // through.
        if (!await features.IsOnAsync(featureName, cancellationToken))
            throw new ForbiddenException($"Feature '{featureName}' is not enabled for this tenant.", "FEATURE_DISABLED", new { feature = featureName });

        return await next(cancellationToken);
    }
}
