using Alnerio.Application.Common.Interfaces;
using Alnerio.Update.Client;

namespace Alnerio.Api.Updates;

/// <summary>
/// The server-side check for feature updates. A feature update is allowed only when the
/// licence grants <c>updates.feature</c>.
/// </summary>
public sealed class LicenseUpdateEntitlements : IUpdateEntitlements
{
    private readonly ILicenseEntitlements _entitlements;

    public LicenseUpdateEntitlements(ILicenseEntitlements entitlements)
    {
        _entitlements = entitlements;
    }

    /// <summary>
    /// Any licence without this exact grant key denies feature updates.
    /// </summary>
    public bool AllowsFeatureUpdates() => _entitlements.IsGranted("updates.feature");
}
