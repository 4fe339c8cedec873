using System;
using Alnerio.Update.Contracts;

namespace Alnerio.Update.Client;

/// <summary>
/// The install's manifest binding. A signed manifest is accepted only when its
/// (productId, flavor, arch) match this exactly; flavor is a hard filter.
/// </summary>
public sealed record InstallIdentity(string ProductId, string Flavor, string Arch)
{
    public bool Matches(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The comparisons are ordinal and case-sensitive, so "X64" does not match "x64".
        return string.Equals(manifest.ProductId, ProductId, StringComparison.Ordinal)
            && string.Equals(manifest.Flavor, Flavor, StringComparison.Ordinal)
            && string.Equals(manifest.Arch, Arch, StringComparison.Ordinal);
    }
}
