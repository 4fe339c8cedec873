namespace Alnerio.Application.Updates;

/// <summary>
/// The supplier's update flow as a service contract: read health, check for a release, review a
/// staged one, and act on it. The hosted service implements it.
/// </summary>
public interface IUpdateCenter
{
    /// <summary>The stored picture of the last check and update, oldest first in history.</summary>
    UpdateOverviewDto Overview();

    /// <summary>A page of the terminal updates, newest first, optionally narrowed to one outcome.</summary>
    UpdateHistoryPageDto History(int page, int pageSize, string? outcome);

    /// <summary>
    /// Asks the supplier server whether a release is offered. Enters Checking for the duration,
    /// so a second check is refused, and restores the prior state whatever the answer.
    /// </summary>
    Task<CheckResultDto> CheckAsync(CancellationToken ct);

    /// <summary>
    /// Hands the release the last check fetched to the executor. Only Staged answers it; a second
    /// call is discarded, and every revocation in the order between the read and this write is
    /// re-proved at the database against the same propose-time fingerprint OpenToApplyAsync uses.
    /// </summary>
    Task<ApplyNowResultDto> ApplyNowAsync(
        long releaseSequence, Guid userId, string userName, CancellationToken ct);

    /// <summary>Two-valued: true only on positive signal, never treated as false. Null on read failure.</summary>
    bool? ExecutorRunning();

    /// <summary>
    /// The package the last check fetched, for the screen to review. Present in every state it
    /// can be asked in, because LICENCE_REQUIRED and READY_TO_APPLY only follow a fetch.
    /// Rejected states refetch rather than promise a review they cannot give.
    /// </summary>
    StagedReleaseDto Staged();
}
