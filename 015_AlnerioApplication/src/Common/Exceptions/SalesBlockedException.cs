namespace Alnerio.Application.Common.Exceptions;

/// <summary>
/// Thrown when a NEW sale is attempted while a posture block is active — the trial has lapsed,
/// or the device has suspected clock tamper (<c>TIME_VERIFICATION_REQUIRED</c>). The middleware
/// maps this to 402 with <c>data.code</c> from <see cref="Code"/> and optional metadata timestamps.
///
/// The check sits INSIDE the handler's transaction (like the stock guard) so that when the
/// trial ends while a till is waiting for the single-writer lock, that till's sale fails
/// closed rather than racing past the write-time check. Every other mutation — closing an
/// open ticket, refunds, shift close, reports, master-data — is deliberately NOT gated:
/// clock tamper (<c>TIME_VERIFICATION_REQUIRED</c>) only ever blocks NEW SALE; a commercial
/// lapse likewise still closes/refunds/closes-shift/exports.
/// </summary>
public sealed class SalesBlockedException : Exception
{
    /// <summary><c>TRIAL_ENDED</c> (or another constraint family) when blocked; otherwise <c>TIME_VERIFICATION_REQUIRED</c>.</summary>
    public string Code { get; }

    public DateTime? BlockedSinceUtc { get; }
    public DateTime? ExpiresAtUtc { get; }

    public SalesBlockedException(string code, DateTime? blockedSinceUtc, DateTime? expiresAtUtc)
        : base(BuildMessage(code))
    {
        Code = code;
        BlockedSinceUtc = blockedSinceUtc;
        ExpiresAtUtc = expiresAtUtc;
    }

    /// <summary>
    /// Only TIME_VERIFICATION_REQUIRED has its own text. Every other code, including ones added
    /// later, gets the trial-ended message.
    /// </summary>
    private static string BuildMessage(string code) =>
        code switch
        {
            "TIME_VERIFICATION_REQUIRED" =>
                "Sales are paused pending time verification. Import a signed recovery license or correct the system clock from the License screen to resume selling.",
            _ =>
                "The trial has ended, so starting new tickets is paused. Settling open tickets, refunds, shift close, reports and export still work. Renew from the License screen to resume selling."
        };
}
