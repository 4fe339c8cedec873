using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Common.Services;

/// <summary>
/// Sales authorization that always allows: the explicit "no policy, no gate"
/// value for compositions that install no sales policy.
/// </summary>
public sealed class AllowAllSalesAuthorization : ISalesAuthorization
{
    /// <summary>
    /// A single shared view: every read of Current returns the same Allowed decision.
    /// </summary>
    public SalesAuthorizationView Current { get; } = new(
        SalesAuthorizationDecision.Allowed,
        "OK", null, null);
}
