using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Establishes that a pricing write lost its race with a concurrent one, by identifying
/// the violated constraint.
///
/// The shape is <c>NpgsqlNumberingCollisionDetector</c>'s: unwrap the exception, then
/// compare the constraint Npgsql names against the pricing indexes, under SQLSTATE 23505.
/// </summary>
public class NpgsqlPricingCollisionDetector : Alnerio.Application.Catalog.Pricing.IPricingCollisionDetector
{
    /// <summary>
    /// The unique indexes a concurrent pricing write can collide on.
    /// </summary>
    private static readonly string[] Indexes =
    {
        "IX_price_lists_TenantId_NameAr",
        "IX_price_list_entries_PriceListId_ProductId_VariantId_ModifierId",
        "IX_menus_TenantId_NameAr",
        "IX_menu_entries_MenuId_CategoryId_ProductId",
    };

    /// <summary>
    /// Whether the exception is a unique-constraint violation of a pricing index.
    /// </summary>
    /// <param name="exception">The exception the save raised, or a wrapper of it.</param>
    public bool IsPricingCollision(DbUpdateException exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Ordinal match against the whole list: a unique violation on any other index returns
            // false.
            if (current is PostgresException pg
                && pg.SqlState == PostgresErrorCodes.UniqueViolation
                && Array.Exists(Indexes, name => string.Equals(pg.ConstraintName, name, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }
}
