/*
 * Defines the tenant AddStores EF Core migration with an empty public constructor and a static
 * read-only array naming eleven tables.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant;

public partial class AddStores : Migration
{
    /// <summary>
    /// EF Core creates migration classes through a public parameterless constructor, so this empty
    /// one must stay.
    /// </summary>
    public AddStores() { }

    // Every table that gained a StoreId column.
    private static readonly string[] StoreTables =
    {
        "branch_stock", "batch_stock", "serial_numbers", "stock_movements", "stock_counts",
        "destruction_log", "purchase_invoices", "purchase_orders", "supplier_returns", "customer_returns", "rma_requests"
    };
}
