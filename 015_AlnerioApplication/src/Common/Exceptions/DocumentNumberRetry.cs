using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Common.Exceptions;

/// <summary>
/// Ticket numbers are dispensed inside the handler's working transaction
/// (see <c>ITicketNumberService</c>): two tills closing a ticket at once
/// each read the same counter and build the same GenerateTicket /
/// GenerateTicketGroup voucher. The unique indexes refuse the second one,
/// and the loser simply posts again — the operator pressed settle once,
/// they should not have to press it again to be told "concurrency conflict".
/// Nothing of the loser's is dirty at that point: the provider's transaction
/// callback rolls it back before the provider retries.
/// </summary>
public static class DocumentNumberRetry
{
    /// <summary>
    /// Rounds a post makes after losing the number race before answering
    /// CONCURRENCY_CONFLICT. Three tills settling the last of a
    /// neighbourhood's tickets the same second is a real Ramadan-night
    /// occurrence; five rounds is cheap insurance against it.
    /// </summary>
    public const int MaxAttempts = 5;

    /// <summary>
    /// Builds the exception without throwing it. The caller throws it once MaxAttempts rounds have
    /// failed.
    /// </summary>
    public static ConflictException Exhausted(ILogger logger, Exception last, string document)
    {
        logger.LogError(last, "{Document} post collided {Attempts} times in a row; answering CONCURRENCY_CONFLICT",
            document, MaxAttempts);
        // The message tells the operator that nothing was booked, so a fresh press is safe.
        return new ConflictException("CONCURRENCY_CONFLICT",
            "Several documents were being saved at the same moment and this one could not be numbered. Nothing was booked; try again.");
    }
}
