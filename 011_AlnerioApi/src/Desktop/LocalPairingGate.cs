/*
 * Lets a till pair itself without a PIN only when ProofOfPresence proves the request is local and
 * the pairing header is set; any other request throws a DomainException.
 */
using Alnerio.Domain.Common;
using Microsoft.AspNetCore.Http;

namespace Alnerio.Api.Desktop;

public static class LocalPairingGate
{
    public const string HeaderName = "X-Alnerio-Local-Pair";

    public static void Require(HttpContext context)
    {
        if (!IsAllowed(context))
        {
            throw new DomainException("PAIR_LOCAL_NOT_LOOPBACK", "Only the till app on the server computer can pair itself. Pair this till with the PIN.");
        }
    }

    /// <summary>
    /// Both checks must pass, and the header must equal exactly "1".
    /// </summary>
    private static bool IsAllowed(HttpContext context)
        => ProofOfPresence.IsLocalRequest(context)
            && context.Request.Headers[HeaderName] == "1";
}
