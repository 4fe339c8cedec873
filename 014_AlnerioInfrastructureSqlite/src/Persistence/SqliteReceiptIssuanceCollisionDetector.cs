using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.Issuance;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// SQLite implementation of <see cref="IReceiptIssuanceCollisionDetector"/>.
/// An issuance ledger row saved under an existing logical key is a dedup win;
/// under a new key but an existing (ticket, revision) pair, a revision loss.
/// The busy signal stays the provider-agnostic <see cref="IDatabaseBusyDetector"/>.
/// </summary>
public class SqliteReceiptIssuanceCollisionDetector(IDatabaseBusyDetector busy) : IReceiptIssuanceCollisionDetector
{
    private static readonly string[] DedupColumns =
    [
        "receipt_issuances.TenantId", "receipt_issuances.TicketId", "receipt_issuances.DedupKey",
    ];
    private static readonly string[] RevisionColumns =
    [
        "sale_revisions.TenantId", "sale_revisions.TicketId", "sale_revisions.Revision",
    ];

    /// <inheritdoc />
    public IssuanceCollision Classify(DbUpdateException exception)
    {
        for (var ex = (Exception?)exception; ex is not null; ex = ex.InnerException)
        {
            // Non-UNIQUE constraint errors and other exceptions are skipped, and the search
            // continues down the chain.
            if (ex is not SqliteException { SqliteErrorCode: 19 } sqlite ||
                !sqlite.Message.Contains("UNIQUE constraint failed", StringComparison.Ordinal))
                continue;

            // Dedup is checked before revision; a message naming both column sets is classified as
            // Dedup.
            if (DedupColumns.All(column => sqlite.Message.Contains(column, StringComparison.Ordinal)))
                return IssuanceCollision.Dedup;
            if (RevisionColumns.All(column => sqlite.Message.Contains(column, StringComparison.Ordinal)))
                return IssuanceCollision.Revision;
        }

        // None also covers a UNIQUE failure on any other key.
        return IssuanceCollision.None;
    }

    /// <inheritdoc />
    public bool IsRetryable(Exception exception) => busy.IsBusy(exception);
}
