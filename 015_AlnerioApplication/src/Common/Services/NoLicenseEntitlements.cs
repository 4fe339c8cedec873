/*
 * Entitlements implementation that denies every feature key, including null or empty ones, without
 * inspecting it.
 */
using Alnerio.Application.Common.Interfaces;
using System.Diagnostics.CodeAnalysis;

namespace Alnerio.Application.Common.Services;

[ExcludeFromCodeCoverage]
public sealed class NoLicenseEntitlements : ILicenseEntitlements
{
    public bool IsGranted(string featureKey) => false;
}
