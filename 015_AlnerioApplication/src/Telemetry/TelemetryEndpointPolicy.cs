using System;
using System.Linq;

namespace Alnerio.Application.Telemetry;

/// <summary>Accepts an absolute https endpoint, or a plain http one only on a loopback
/// host.</summary>
public static class TelemetryEndpointPolicy
{
    private static readonly string[] LoopbackHosts = ["localhost", "127.0.0.1", "::1", "[::1]"];

    public static bool IsAcceptable(string endpoint)
    {
        // Relative or unparsable strings are rejected before the scheme check.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
            return false;

        if (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
            return true;

        // Uri.Host for an IPv6 literal keeps its brackets, hence "[::1]"; the bare "::1" is kept
        // alongside it.
        return string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal)
            && LoopbackHosts.Any(h => string.Equals(uri.Host, h, StringComparison.OrdinalIgnoreCase));
    }
}
