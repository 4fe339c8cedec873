using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Security;
using Microsoft.AspNetCore.Http;

namespace Alnerio.Api.Desktop;

/// <summary>
/// ProofOfPresence — shared local-machine + headers + setup-code presence gate.
/// </summary>
public static class ProofOfPresence
{
    /// <summary>HTTP header carrying the desktop setup code.</summary>
    public const string HeaderName = "X-Alnerio-Setup-Code";

    /// <summary>
    /// Headers that announce a relayed request when present (RFC 7239 + de-facto). Their MERE
    /// presence means a proxy forwarded the request, so the caller is NOT proven local.
    /// </summary>
    private static readonly string[] ForwardingHeaders =
    [
        "X-Forwarded-For", "X-Forwarded-Host", "X-Forwarded-Proto", "Forwarded",
        "X-Real-IP", "X-Original-For", "CF-Connecting-IP", "True-Client-IP",
        "X-Client-IP", "X-Cluster-Client-IP"
    ];

    /// <summary><see langword="true"/> when the peer endpoint is the loopback interface.</summary>
    public static bool IsLoopback(System.Net.IPAddress address)
        => System.Net.IPAddress.IsLoopback(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address);

    /// <summary>
    /// True when the connection is loopback AND every indicator says a browser on this machine made
    /// it: no forwarding header, loopback Host, loopback Origin (or none), and not a cross-site
    /// <c>Sec-Fetch-Site</c>.
    /// </summary>
    /// <returns>
    /// <c>true</c> for proven local loopback caller; <c>false</c> when the peer is not loopback OR any
    /// indicator says the request was relayed or came from another site (fail-closed).
    /// </returns>
    /// <param name="context">The incoming request.</param>
    public static bool IsLocalRequest(HttpContext context)
    {
        System.Net.IPAddress? peer = context.Connection.RemoteIpAddress;
        // This fails closed: a missing peer address, as on some in-process transports, counts as
        // not local.
        if (peer is null || !IsLoopback(peer))
        {
            return false;
        }

        HttpRequest request = context.Request;

        // A forwarding header means a proxy relayed this request — the peer is the proxy's
        // loopback address, not the original caller.
        foreach (string header in ForwardingHeaders)
        {
            if (request.Headers.ContainsKey(header))
            {
                return false;
            }
        }

        // A loopback peer proves only that the TCP connection came from this machine. A webpage from
        // another site, opened in a browser on this machine, can still make that browser connect here.
        // Proof of presence therefore requires loopback originating indicators too.
        if (!request.Host.HasValue || !IsLoopbackHostName(request.Host.Host))
        {
            return false;
        }
        string? origin = request.Headers.Origin;
        if (!string.IsNullOrEmpty(origin)
            && (!Uri.TryCreate(origin, UriKind.Absolute, out Uri? originUri)
                || (originUri.Scheme != Uri.UriSchemeHttp && originUri.Scheme != Uri.UriSchemeHttps)
                || !IsLoopbackHostName(originUri.Host)))
        {
            return false;
        }
        // Only "cross-site" is rejected; a missing Sec-Fetch-Site header, as sent by non-browser
        // clients, passes.
        if (string.Equals(request.Headers["Sec-Fetch-Site"], "cross-site", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary><see langword="true"/> when <paramref name="host"/> is a loopback name.</summary>
    /// <remarks>Only <c>localhost</c> and parsed loopback IPv4/IPv6 addresses pass.</remarks>
    /// <param name="host">The host name, optionally in square brackets.</param>
    /// <returns><see langword="true"/> when host is <c>localhost</c> or a parsed loopback IP; otherwise <see langword="false"/>.</returns>
    public static bool IsLoopbackHostName(string host)
    {
        // The brackets are stripped so that "[::1]" parses as the IPv6 loopback.
        string value = host.Trim().TrimStart('[').TrimEnd(']');
        if (string.Equals(value, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Only parsed loopback IPs pass — not arbitrary "127.*" text and not other local IPs.
        return System.Net.IPAddress.TryParse(value, out System.Net.IPAddress? ip) && IsLoopback(ip);
    }

    /// <summary>
    /// Decide the proof-of-presence outcome WITHOUT throwing. A local server-PC request is proven by
    /// loopback evidence. Otherwise falls back to the setup-code header check.
    /// </summary>
    /// <returns>
    /// <see cref="SetupCodeCheck.Match"/> when the request is a proven local loopback request;
    /// otherwise the result of <see cref="ISetupCodeVerifier.Check(string?)"/> on the presence header.
    /// </returns>
    public static SetupCodeCheck Evaluate(HttpContext context, ISetupCodeVerifier verifier)
    {
        if (IsLocalRequest(context))
        {
            // A proven local request never reaches the verifier, so a wrong setup-code header sent
            // from localhost is ignored.
            return SetupCodeCheck.Match;
        }

        string? provided = context.Request.Headers[HeaderName];
        // A missing header is passed as null, and the verifier decides whether that counts as
        // Missing.
        return verifier.Check(provided);
    }

    /// <summary>
    /// A proven local-machine request (see <see cref="IsLocalRequest"/>) does not need the header.
    /// Otherwise the caller must present the setup code.
    /// </summary>
    /// <exception cref="SetupCodeRequiredException">
    /// <see cref="SetupCodeCheck.Missing"/> (no presence header on a non-local request) or
    /// any other non-matching outcome (wrong presence header value).
    /// </exception>
    public static void Require(HttpContext context, ISetupCodeVerifier verifier)
    {
        switch (Evaluate(context, verifier))
        {
            case SetupCodeCheck.Match:
                return;
            case SetupCodeCheck.Missing:
                throw SetupCodeRequiredException.Required();
            case SetupCodeCheck.Mismatch:
            default:
                throw SetupCodeRequiredException.Invalid();
        }
    }
}
