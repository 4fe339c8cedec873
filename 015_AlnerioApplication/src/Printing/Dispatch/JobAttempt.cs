namespace Alnerio.Application.Printing.Dispatch;

/// <summary>
/// One attempt at getting a job printed.
/// </summary>
/// <param name="JobId">The job being offered.</param>
/// <param name="Token">Identifies this attempt.</param>
/// <param name="Kick">True when a push is to be sent for this attempt.</param>
public sealed record JobAttempt(
    Guid JobId,
    Guid Token,
    bool Kick,
    DateTime? PreviousAttemptedAt,
    DateTime? PreviousKickSentAt);
