using Alnerio.Application.Catalog.Pricing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// SQLite implementation of <see cref="IPricingCollisionDetector"/>. SQLite surfaces a
/// constraint failure as a constraint (19) error whose message names the
/// violated columns ("UNIQUE constraint failed: price_lists.TenantId, ...") and reaches
/// <see cref="DbUpdateException"/> through the exception chain.
/// </summary>
public class SqlitePricingCollisionDetector : IPricingCollisionDetector
{
    // Every covered creation path must name one of the rebuilt UNIQUE shapes so
    // the application can tell a duplicate from an unrelated FK/permission/busy
    // failure. price_lists.Priority stays unique but is intentionally not a
    // lookup key, so it is not part of the detector contract.
    private static readonly string[] Tables =
    [
        "price_lists.",
        "price_list_entries.",
        "menus.",
        "menu_entries.",
    ];

    public bool IsPricingCollision(DbUpdateException exception)
    {
        for (var ex = (Exception?)exception; ex is not null; ex = ex.InnerException)
        {
            // Prefix every column with its table so an unrelated UNIQUE failure whose
            // column names merely coincide (Id/Name/Kind/ProductId...) is not misclassified.
            if (ex is SqliteException sqlite &&
                sqlite.SqliteErrorCode == 19 &&
                sqlite.Message.Contains("UNIQUE constraint failed", StringComparison.Ordinal) &&
                Tables.Any(table => sqlite.Message.Contains(" " + table, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }
}
