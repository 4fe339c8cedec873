using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Classifies a failed write of an issuance or delivery row by which unique index it lost.
/// The provider error numbers behind the answer (23505 constraint, 2601/2627 SQL Server)
/// never leak out: a command sees an index name carried by an interface of this tree, never
/// a constraint string or a SQL number.
/// </summary>
public interface IReceiptIssuanceCollisionDetector
{
    /// <summary>
    /// The index an issuance insert lost:
    /// <see cref="IssuanceCollision.Dedup"/> for the per-timing dedup decided by the
    /// concurrent caller's commit, <see cref="IssuanceCollision.Revision"/> for the
    /// per-ticket revision sequencer, <see cref="IssuanceCollision.None"/> for anything else.
    /// </summary>
    IssuanceCollision Classify(DbUpdateException exception);

    /// <summary>
    /// True when the exception is something the command retries rather than surfaces:
    /// a classified index collision or a transient database error. False for a programming
    /// error and, loudly, for a deadlock or serialization failure.
    /// </summary>
    bool IsRetryable(Exception exception);
}

/// <summary>The identities a receipt-issuance write can collide on.</summary>
public enum IssuanceCollision
{
    /// <summary>
    /// The explicit numbers keep each meaning fixed if members are reordered. None being zero makes
    /// default(IssuanceCollision) read as no collision.
    /// </summary>
    None = 0,
    Dedup = 1,
    Revision = 2,
}
