/*
 * Moves the listed decimal columns of the SQLite store to fixed-point integers. Each value, held
 * as TEXT, is read as a REAL, multiplied by 10 to the power of its old decimal scale, rounded and
 * cast, so 12.3456 at scale 4 becomes 123456. Up runs one raw UPDATE per table, rewriting all of
 * that table's affected columns in a single statement. Only after that does it retype the columns
 * to INTEGER, mapped to long. Nullable columns go through a CASE, so NULL stays NULL instead of
 * becoming 0.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20260330214041_ConvertDecimalToInteger")]
    public partial class ConvertDecimalToInteger : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each table's decimal values are scaled to integer storage first,
            // then the affected columns change type from TEXT to INTEGER.

            // BatchStock: InitialQuantity/RemainingQuantity scale 6, CostPerUnit scale 4
            migrationBuilder.Sql("""
                UPDATE "batch_stock" SET
                    "InitialQuantity" = CAST(ROUND(CAST("InitialQuantity" AS REAL) * 1000000) AS INTEGER),
                    "RemainingQuantity" = CAST(ROUND(CAST("RemainingQuantity" AS REAL) * 1000000) AS INTEGER),
                    "CostPerUnit" = CAST(ROUND(CAST("CostPerUnit" AS REAL) * 10000) AS INTEGER);
                """);
            // Until this retype runs, the column still has TEXT affinity, so SQLite stored the
            // UPDATE's integers as text such as '12500000' for 12.5. The table rebuild SQLite
            // needs for a type change then copies the rows into an INTEGER-affinity column, which
            // turns well-formed integer text back into integers. Retyping first would copy '12.5'
            // in unscaled, and it would be kept as a REAL.
            migrationBuilder.AlterColumn<long>(
                name: "RemainingQuantity", table: "batch_stock", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 6);
            // InitialQuantity shares the factor 1,000,000 with RemainingQuantity, so the two stay
            // directly comparable; a stored 2500000 reads back as 2.5.
            migrationBuilder.AlterColumn<long>(
                name: "InitialQuantity", table: "batch_stock", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 6);
            // CostPerUnit uses 10,000, not the 1,000,000 of the quantities in the same row, so
            // 3.75 becomes 37500. Multiplying it by a quantity of 2 (2000000) gives
            // 75,000,000,000, which is scaled by 10^10 and must be divided back down.
            migrationBuilder.AlterColumn<long>(
                name: "CostPerUnit", table: "batch_stock", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // BranchStock: CurrentStock/CostPrice scale 4, thresholds scale 4
            migrationBuilder.Sql("""
                UPDATE "branch_stock" SET
                    "CurrentStock" = CAST(ROUND(CAST("CurrentStock" AS REAL) * 10000) AS INTEGER),
                    "CostPrice" = CAST(ROUND(CAST("CostPrice" AS REAL) * 10000) AS INTEGER),
                    "MinStockLevel" = CAST(ROUND(CAST("MinStockLevel" AS REAL) * 10000) AS INTEGER),
                    "MaxStockLevel" = CAST(ROUND(CAST("MaxStockLevel" AS REAL) * 10000) AS INTEGER),
                    "ReorderPoint" = CAST(ROUND(CAST("ReorderPoint" AS REAL) * 10000) AS INTEGER);
                """);
            // ReorderPoint uses the same factor as CurrentStock, so comparing the scaled integers
            // gives the same answer as comparing the original decimals.
            migrationBuilder.AlterColumn<long>(
                name: "ReorderPoint", table: "branch_stock", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            migrationBuilder.AlterColumn<long>(
                name: "MinStockLevel", table: "branch_stock", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            // Min and max levels are rewritten in the same single UPDATE as the other columns, so
            // the rebuild never copies a row with some thresholds scaled and others not.
            migrationBuilder.AlterColumn<long>(
                name: "MaxStockLevel", table: "branch_stock", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            // CurrentStock is scale 4 here while batch_stock quantities are scale 6. For example,
            // 1.5 is 15000 here but 1500000 there, so values from the two tables differ by a
            // factor of 100.
            migrationBuilder.AlterColumn<long>(
                name: "CurrentStock", table: "branch_stock", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            // CostPrice 9.99 becomes 99900. ROUND comes before the integer cast because a decimal
            // times 10000 in floating point can land a hair below the whole number, such as
            // 2899.9999…, and a bare CAST to INTEGER would truncate it to 2899.
            migrationBuilder.AlterColumn<long>(
                name: "CostPrice", table: "branch_stock", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // CalculationType: Rate scale 6, MaxDiscountPercent scale 4
            migrationBuilder.Sql("""
                UPDATE "calculation_types" SET
                    "Rate" = CAST(ROUND(CAST("Rate" AS REAL) * 1000000) AS INTEGER),
                    "MaxDiscountPercent" = CASE WHEN "MaxDiscountPercent" IS NOT NULL
                        THEN CAST(ROUND(CAST("MaxDiscountPercent" AS REAL) * 10000) AS INTEGER) END;
                """);
            // Rate keeps six places: 0.16 becomes 160000, and 0.125 becomes 125000.
            migrationBuilder.AlterColumn<long>(
                name: "Rate", table: "calculation_types", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 6);
            // The CASE has no ELSE branch, so a NULL MaxDiscountPercent yields NULL rather than 0.
            // Setting nullable on both sides keeps the rebuilt column accepting NULL. A value of
            // 15 becomes 150000.
            migrationBuilder.AlterColumn<long>(
                name: "MaxDiscountPercent", table: "calculation_types", type: "INTEGER", nullable: true,
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4, oldNullable: true);

            // CashMovement: Amount scale 4
            migrationBuilder.Sql("""
                UPDATE "cash_movements" SET
                    "Amount" = CAST(ROUND(CAST("Amount" AS REAL) * 10000) AS INTEGER);
                """);
            // ROUND and CAST keep the sign of a negative Amount, so -20.5 becomes -205000.
            migrationBuilder.AlterColumn<long>(
                name: "Amount", table: "cash_movements", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // KdsOrderLine: Quantity scale 4
            migrationBuilder.Sql("""
                UPDATE "kds_order_lines" SET
                    "Quantity" = CAST(ROUND(CAST("Quantity" AS REAL) * 10000) AS INTEGER);
                """);
            // kds_order_lines.Quantity uses 10,000, the same factor as order_lines.Quantity, so 2
            // becomes 20000 in both tables.
            migrationBuilder.AlterColumn<long>(
                name: "Quantity", table: "kds_order_lines", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // OrderLineModifier: PriceAdjustment scale 4
            migrationBuilder.Sql("""
                UPDATE "order_line_modifiers" SET
                    "PriceAdjustment" = CAST(ROUND(CAST("PriceAdjustment" AS REAL) * 10000) AS INTEGER);
                """);
            // This uses the same factor as product_modifiers.PriceAdjustment, so equal adjustments
            // hold equal integers in both tables; 0.5 is 5000 in each.
            migrationBuilder.AlterColumn<long>(
                name: "PriceAdjustment", table: "order_line_modifiers", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // OrderLine: UnitPrice/UnitCost/TotalPrice/ModifierTotal scale 4, Quantity scale 4
            migrationBuilder.Sql("""
                UPDATE "order_lines" SET
                    "UnitPrice" = CAST(ROUND(CAST("UnitPrice" AS REAL) * 10000) AS INTEGER),
                    "Quantity" = CAST(ROUND(CAST("Quantity" AS REAL) * 10000) AS INTEGER),
                    "ModifierTotal" = CAST(ROUND(CAST("ModifierTotal" AS REAL) * 10000) AS INTEGER),
                    "TotalPrice" = CAST(ROUND(CAST("TotalPrice" AS REAL) * 10000) AS INTEGER),
                    "UnitCost" = CASE WHEN "UnitCost" IS NOT NULL
                        THEN CAST(ROUND(CAST("UnitCost" AS REAL) * 10000) AS INTEGER) END;
                """);
            // All money columns of an order line share the factor 10,000, so adding them needs no
            // rescaling: 2.5 + 0.75 is 25000 + 7500 = 32500, which reads back as 3.25.
            migrationBuilder.AlterColumn<long>(
                name: "UnitPrice", table: "order_lines", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            // UnitCost stays nullable; its CASE in the UPDATE leaves NULL costs as NULL.
            migrationBuilder.AlterColumn<long>(
                name: "UnitCost", table: "order_lines", type: "INTEGER", nullable: true,
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4, oldNullable: true);
            // Quantity is also scaled by 10,000, so UnitPrice times Quantity as integers is scaled
            // by 10^8. For 2 units at 2.5, 25000 × 20000 = 500,000,000, and dividing by 10,000
            // gives 50000, which is 5.00.
            migrationBuilder.AlterColumn<long>(
                name: "TotalPrice", table: "order_lines", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            migrationBuilder.AlterColumn<long>(
                name: "Quantity", table: "order_lines", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            migrationBuilder.AlterColumn<long>(
                name: "ModifierTotal", table: "order_lines", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // Payment: Amount scale 4
            migrationBuilder.Sql("""
                UPDATE "payments" SET
                    "Amount" = CAST(ROUND(CAST("Amount" AS REAL) * 10000) AS INTEGER);
                """);
            // Payment amounts and ticket totals both use 10,000, so they can be summed and
            // compared without conversion.
            migrationBuilder.AlterColumn<long>(
                name: "Amount", table: "payments", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // ProductModifier: PriceAdjustment scale 4
            migrationBuilder.Sql("""
                UPDATE "product_modifiers" SET
                    "PriceAdjustment" = CAST(ROUND(CAST("PriceAdjustment" AS REAL) * 10000) AS INTEGER);
                """);
            // A PriceAdjustment of -1.25 becomes -12500; the sign survives rounding.
            migrationBuilder.AlterColumn<long>(
                name: "PriceAdjustment", table: "product_modifiers", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // ProductRecipe: Quantity scale 6
            migrationBuilder.Sql("""
                UPDATE "product_recipes" SET
                    "Quantity" = CAST(ROUND(CAST("Quantity" AS REAL) * 1000000) AS INTEGER);
                """);
            // Recipe quantities use 1,000,000. 0.125 becomes 125000, while anything below half a
            // millionth is lost: 0.0000004 gives 0.4, which ROUND turns into 0.
            migrationBuilder.AlterColumn<long>(
                name: "Quantity", table: "product_recipes", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 6);

            // Product: Price scale 4
            migrationBuilder.Sql("""
                UPDATE "products" SET
                    "Price" = CAST(ROUND(CAST("Price" AS REAL) * 10000) AS INTEGER);
                """);
            // A Price of 12.99 becomes 129900.
            migrationBuilder.AlterColumn<long>(
                name: "Price", table: "products", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // Shift: OpeningBalance/ExpectedCash/ActualCash/Variance scale 4
            migrationBuilder.Sql("""
                UPDATE "shifts" SET
                    "OpeningBalance" = CAST(ROUND(CAST("OpeningBalance" AS REAL) * 10000) AS INTEGER),
                    "ExpectedCash" = CAST(ROUND(CAST("ExpectedCash" AS REAL) * 10000) AS INTEGER),
                    "ActualCash" = CASE WHEN "ActualCash" IS NOT NULL
                        THEN CAST(ROUND(CAST("ActualCash" AS REAL) * 10000) AS INTEGER) END,
                    "Variance" = CASE WHEN "Variance" IS NOT NULL
                        THEN CAST(ROUND(CAST("Variance" AS REAL) * 10000) AS INTEGER) END;
                """);
            // Variance is nullable and may be negative. A NULL passes through the CASE unchanged,
            // and -3.2 becomes -32000.
            migrationBuilder.AlterColumn<long>(
                name: "Variance", table: "shifts", type: "INTEGER", nullable: true,
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4, oldNullable: true);
            migrationBuilder.AlterColumn<long>(
                name: "OpeningBalance", table: "shifts", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            migrationBuilder.AlterColumn<long>(
                name: "ExpectedCash", table: "shifts", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            // ActualCash keeps NULL for rows that have no counted amount, through the same CASE
            // pattern used for Variance.
            migrationBuilder.AlterColumn<long>(
                name: "ActualCash", table: "shifts", type: "INTEGER", nullable: true,
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4, oldNullable: true);

            // StockMovement: Quantity/CostPerUnit scale 4, QuantityInBaseUnit scale 6
            migrationBuilder.Sql("""
                UPDATE "stock_movements" SET
                    "Quantity" = CAST(ROUND(CAST("Quantity" AS REAL) * 10000) AS INTEGER),
                    "CostPerUnit" = CAST(ROUND(CAST("CostPerUnit" AS REAL) * 10000) AS INTEGER),
                    "QuantityInBaseUnit" = CAST(ROUND(CAST("QuantityInBaseUnit" AS REAL) * 1000000) AS INTEGER);
                """);
            // QuantityInBaseUnit uses 1,000,000 while Quantity in the same row uses 10,000. A
            // value of 2.5 is stored as 2500000 in the first and 25000 in the second, so the two
            // columns are not directly comparable.
            migrationBuilder.AlterColumn<long>(
                name: "QuantityInBaseUnit", table: "stock_movements", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 6);
            migrationBuilder.AlterColumn<long>(
                name: "Quantity", table: "stock_movements", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            // CostPerUnit here matches batch_stock.CostPerUnit at factor 10,000, so equal unit
            // costs store equal integers in both tables.
            migrationBuilder.AlterColumn<long>(
                name: "CostPerUnit", table: "stock_movements", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // TicketCalculation: Amount scale 4
            migrationBuilder.Sql("""
                UPDATE "ticket_calculations" SET
                    "Amount" = CAST(ROUND(CAST("Amount" AS REAL) * 10000) AS INTEGER);
                """);
            // A ticket_calculations Amount of 1.6 becomes 16000.
            migrationBuilder.AlterColumn<long>(
                name: "Amount", table: "ticket_calculations", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // Ticket: Subtotal/TotalTax/TotalDiscount/GrandTotal/TotalPaid/RemainingBalance scale 4
            migrationBuilder.Sql("""
                UPDATE "tickets" SET
                    "Subtotal" = CAST(ROUND(CAST("Subtotal" AS REAL) * 10000) AS INTEGER),
                    "TotalTax" = CAST(ROUND(CAST("TotalTax" AS REAL) * 10000) AS INTEGER),
                    "TotalDiscount" = CAST(ROUND(CAST("TotalDiscount" AS REAL) * 10000) AS INTEGER),
                    "GrandTotal" = CAST(ROUND(CAST("GrandTotal" AS REAL) * 10000) AS INTEGER),
                    "TotalPaid" = CAST(ROUND(CAST("TotalPaid" AS REAL) * 10000) AS INTEGER),
                    "RemainingBalance" = CAST(ROUND(CAST("RemainingBalance" AS REAL) * 10000) AS INTEGER);
                """);
            // A value of ordinary size with no more than four decimal places maps exactly, so sums
            // among these columns still add up after conversion. For example, 10.00 + 1.60 = 11.60
            // becomes 100000 + 16000 = 116000.
            migrationBuilder.AlterColumn<long>(
                name: "TotalTax", table: "tickets", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            migrationBuilder.AlterColumn<long>(
                name: "TotalPaid", table: "tickets", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            migrationBuilder.AlterColumn<long>(
                name: "TotalDiscount", table: "tickets", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            migrationBuilder.AlterColumn<long>(
                name: "Subtotal", table: "tickets", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            // RemainingBalance is scaled in the same UPDATE as GrandTotal and TotalPaid, so a
            // balance of 0 stays 0 and any exact difference among them is preserved.
            migrationBuilder.AlterColumn<long>(
                name: "RemainingBalance", table: "tickets", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);
            migrationBuilder.AlterColumn<long>(
                name: "GrandTotal", table: "tickets", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 4);

            // UnitOfMeasurement: ConversionFactor scale 6
            migrationBuilder.Sql("""
                UPDATE "units_of_measurement" SET
                    "ConversionFactor" = CAST(ROUND(CAST("ConversionFactor" AS REAL) * 1000000) AS INTEGER);
                """);
            // ConversionFactor keeps six places, so 1000 becomes 1,000,000,000. If a scale-4
            // quantity is multiplied by it, the result is scaled by 10^10, and dividing by 10,000
            // yields a scale-6 value. For example, 25000 (2.5) × 1,000,000,000 / 10,000 =
            // 2,500,000,000, which is 2500.
            migrationBuilder.AlterColumn<long>(
                name: "ConversionFactor", table: "units_of_measurement", type: "INTEGER",
                oldClrType: typeof(decimal), oldType: "TEXT", oldPrecision: 18, oldScale: 6);
        }
    }
}
