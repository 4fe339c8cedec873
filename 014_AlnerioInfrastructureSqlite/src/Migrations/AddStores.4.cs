/*
 * Declares part of the AddStores migration: a fixed list of eleven table names held once on the
 * class.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class AddStores : Migration
    {
        /// <summary>
        /// Readonly stops reassigning the array, though its elements could still be changed.
        /// </summary>
        private static readonly string[] StoreTables =
        {
            "branch_stock",
            "batch_stock",
            "serial_numbers",
            "stock_movements",
            "stock_counts",
            "destruction_log",
            "purchase_invoices",
            "purchase_orders",
            "supplier_returns",
            "customer_returns",
            "rma_requests",
        };
    }
}
