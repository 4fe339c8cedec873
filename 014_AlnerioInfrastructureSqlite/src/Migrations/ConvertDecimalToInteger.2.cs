/*
 * Converts stored scaled integers back into decimal values for every money, quantity, rate and
 * factor column this Down step touches. For each table it first retypes the affected columns from
 * INTEGER (a long on the CLR side) to a TEXT-typed decimal with precision 18 and scale 4 or 6. It
 * then runs one raw UPDATE that divides each value by 10 to the power of that column's scale:
 * 10,000 for scale 4 and 1,000,000 for scale 6. The retype must come before the UPDATE, so the
 * divided result lands in the column's new type. Each UPDATE divides unconditionally, so it must
 * run exactly once per table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class ConvertDecimalToInteger : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // ═══════════════════════════════════════════════════════════════
            // units_of_measurement.ConversionFactor: BIGINT → DECIMAL(18,6)
            // Factor ÷ 1,000,000 to convert e.g 1,000,000,000 → 1000.0
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "ConversionFactor",
                table: "units_of_measurement",
                type: "TEXT",
                precision: 18,
                scale: 6,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Once the column is TEXT-typed, the copied integer may be held as text, so the CAST
            // turns it back into a floating number before the division. For example, a stored
            // 2,500,000 becomes 2.5, which matches the scale of 6 given just above.
            migrationBuilder.Sql(@"UPDATE ""units_of_measurement"" SET
    ""ConversionFactor"" = CAST(""ConversionFactor"" AS REAL) / 1000000.0;");

            // ═══════════════════════════════════════════════════════════════
            // tickets monetary: BIGINT → DECIMAL(18,4)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "TotalTax",
                table: "tickets",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // The tickets columns are all retyped first, and a single UPDATE further down then
            // rescales all six of them together, so no column is divided before its type changes.
            migrationBuilder.AlterColumn<decimal>(
                name: "TotalPaid",
                table: "tickets",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Same scale of 4 as the other ticket totals, so this column is divided by 10,000 in
            // the shared UPDATE below.
            migrationBuilder.AlterColumn<decimal>(
                name: "TotalDiscount",
                table: "tickets",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Subtotal is retyped here, but its value is only rescaled by the UPDATE that follows
            // the last tickets column.
            migrationBuilder.AlterColumn<decimal>(
                name: "Subtotal",
                table: "tickets",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // RemainingBalance is non-nullable before and after the change, so the UPDATE below
            // needs no NULL guard for it.
            migrationBuilder.AlterColumn<decimal>(
                name: "RemainingBalance",
                table: "tickets",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // This is the last tickets column to change type, which is why the UPDATE for this
            // table follows directly after it.
            migrationBuilder.AlterColumn<decimal>(
                name: "GrandTotal",
                table: "tickets",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // One statement rescales all six monetary columns per row. For example, a GrandTotal
            // of 125,000 becomes 12.5. Running it a second time would divide again, turning 12.5
            // into 0.00125.
            migrationBuilder.Sql(@"UPDATE ""tickets"" SET
    ""Subtotal"" = CAST(""Subtotal"" AS REAL) / 10000.0,
    ""TotalTax"" = CAST(""TotalTax"" AS REAL) / 10000.0,
    ""TotalDiscount"" = CAST(""TotalDiscount"" AS REAL) / 10000.0,
    ""GrandTotal"" = CAST(""GrandTotal"" AS REAL) / 10000.0,
    ""TotalPaid"" = CAST(""TotalPaid"" AS REAL) / 10000.0,
    ""RemainingBalance"" = CAST(""RemainingBalance"" AS REAL) / 10000.0;");

            // ═══════════════════════════════════════════════════════════════
            // ticket_calculations.Amount: BIGINT → DECIMAL(18,4)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "Amount",
                table: "ticket_calculations",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Amount was retyped to scale 4, so it is divided by 10,000. For example, 37,500
            // becomes 3.75.
            migrationBuilder.Sql(@"UPDATE ""ticket_calculations"" SET
    ""Amount"" = CAST(""Amount"" AS REAL) / 10000.0;");

            // ═══════════════════════════════════════════════════════════════
            // stock_movements: Quantity/CostPerUnit → ÷10000, BaseUnit → ÷1M
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "QuantityInBaseUnit",
                table: "stock_movements",
                type: "TEXT",
                precision: 18,
                scale: 6,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // In this table, Quantity keeps scale 4, while QuantityInBaseUnit above uses scale 6.
            // The two therefore need different divisors in the shared UPDATE.
            migrationBuilder.AlterColumn<decimal>(
                name: "Quantity",
                table: "stock_movements",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // CostPerUnit is monetary, so it uses scale 4 like the other money columns in this
            // migration.
            migrationBuilder.AlterColumn<decimal>(
                name: "CostPerUnit",
                table: "stock_movements",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // The divisors differ per column to match each scale. For example, a Quantity of
            // 20,000 becomes 2.0, and a QuantityInBaseUnit of 2,000,000 also becomes 2.0.
            migrationBuilder.Sql(@"UPDATE ""stock_movements"" SET
    ""Quantity"" = CAST(""Quantity"" AS REAL) / 10000.0,
    ""CostPerUnit"" = CAST(""CostPerUnit"" AS REAL) / 10000.0,
    ""QuantityInBaseUnit"" = CAST(""QuantityInBaseUnit"" AS REAL) / 1000000.0;");

            // ═══════════════════════════════════════════════════════════════
            // shifts: monetary → ÷10000
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "Variance",
                table: "shifts",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: true,
                oldClrType: typeof(long),
                oldType: "INTEGER",
                oldNullable: true);

            // OpeningBalance is non-nullable, unlike Variance and ActualCash. It is therefore
            // divided without a CASE guard in the UPDATE below.
            migrationBuilder.AlterColumn<decimal>(
                name: "OpeningBalance",
                table: "shifts",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            migrationBuilder.AlterColumn<decimal>(
                name: "ExpectedCash",
                table: "shifts",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Passing oldNullable as true alongside nullable as true keeps ActualCash nullable
            // through the type change.
            migrationBuilder.AlterColumn<decimal>(
                name: "ActualCash",
                table: "shifts",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: true,
                oldClrType: typeof(long),
                oldType: "INTEGER",
                oldNullable: true);

            // A CASE with no ELSE yields NULL, so rows whose ActualCash or Variance is NULL stay
            // NULL. Non-null values are divided as usual; for example, a Variance of -2,500
            // becomes -0.25.
            migrationBuilder.Sql(@"UPDATE ""shifts"" SET
    ""OpeningBalance"" = CAST(""OpeningBalance"" AS REAL) / 10000.0,
    ""ExpectedCash"" = CAST(""ExpectedCash"" AS REAL) / 10000.0,
    ""ActualCash"" = CASE WHEN ""ActualCash"" IS NOT NULL
        THEN CAST(""ActualCash"" AS REAL) / 10000.0 END,
    ""Variance"" = CASE WHEN ""Variance"" IS NOT NULL
        THEN CAST(""Variance"" AS REAL) / 10000.0 END;");

            // ═══════════════════════════════════════════════════════════════
            // products.Price: BIGINT → DECIMAL(18,4)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "Price",
                table: "products",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Price uses scale 4. For example, a stored 99,900 becomes 9.99.
            migrationBuilder.Sql(@"UPDATE ""products"" SET
    ""Price"" = CAST(""Price"" AS REAL) / 10000.0;");

            // ═══════════════════════════════════════════════════════════════
            // product_recipes.Quantity: BIGINT → DECIMAL(18,6)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "Quantity",
                table: "product_recipes",
                type: "TEXT",
                precision: 18,
                scale: 6,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Recipe quantities use scale 6, so they are divided by 1,000,000. For example,
            // 250,000 becomes 0.25.
            migrationBuilder.Sql(@"UPDATE ""product_recipes"" SET
    ""Quantity"" = CAST(""Quantity"" AS REAL) / 1000000.0;");

            // ═══════════════════════════════════════════════════════════════
            // product_modifiers.PriceAdjustment: BIGINT → DECIMAL(18,4)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "PriceAdjustment",
                table: "product_modifiers",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Division keeps the sign, so a negative adjustment of -5,000 becomes -0.5.
            migrationBuilder.Sql(@"UPDATE ""product_modifiers"" SET
    ""PriceAdjustment"" = CAST(""PriceAdjustment"" AS REAL) / 10000.0;");

            // ═══════════════════════════════════════════════════════════════
            // payments.Amount: BIGINT → DECIMAL(18,4)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "Amount",
                table: "payments",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Payment amounts use scale 4. For example, 1,000,000 becomes 100.0.
            migrationBuilder.Sql(@"UPDATE ""payments"" SET
    ""Amount"" = CAST(""Amount"" AS REAL) / 10000.0;");

            // ═══════════════════════════════════════════════════════════════
            // order_lines: monetary → ÷10000, Quantity → ÷10000 (qty4)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "UnitPrice",
                table: "order_lines",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // UnitCost is the only nullable column in this table, so it is the one that gets a
            // CASE guard in the UPDATE below.
            migrationBuilder.AlterColumn<decimal>(
                name: "UnitCost",
                table: "order_lines",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: true,
                oldClrType: typeof(long),
                oldType: "INTEGER",
                oldNullable: true);

            migrationBuilder.AlterColumn<decimal>(
                name: "TotalPrice",
                table: "order_lines",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Order line quantities use scale 4, unlike recipe quantities, which use scale 6. The
            // divisor here is therefore 10,000.
            migrationBuilder.AlterColumn<decimal>(
                name: "Quantity",
                table: "order_lines",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            migrationBuilder.AlterColumn<decimal>(
                name: "ModifierTotal",
                table: "order_lines",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Every column here is divided by 10,000. For example, a UnitPrice of 45,000 becomes
            // 4.5 and a Quantity of 30,000 becomes 3.0. NULL UnitCost values stay NULL through the
            // CASE.
            migrationBuilder.Sql(@"UPDATE ""order_lines"" SET
    ""UnitPrice"" = CAST(""UnitPrice"" AS REAL) / 10000.0,
    ""Quantity"" = CAST(""Quantity"" AS REAL) / 10000.0,
    ""ModifierTotal"" = CAST(""ModifierTotal"" AS REAL) / 10000.0,
    ""TotalPrice"" = CAST(""TotalPrice"" AS REAL) / 10000.0,
    ""UnitCost"" = CASE WHEN ""UnitCost"" IS NOT NULL
        THEN CAST(""UnitCost"" AS REAL) / 10000.0 END;");

            // ═══════════════════════════════════════════════════════════════
            // order_line_modifiers.PriceAdjustment: BIGINT → DECIMAL(18,4)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "PriceAdjustment",
                table: "order_line_modifiers",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Modifier adjustments use the same scale of 4 as product_modifiers.PriceAdjustment,
            // so both use the same divisor.
            migrationBuilder.Sql(@"UPDATE ""order_line_modifiers"" SET
    ""PriceAdjustment"" = CAST(""PriceAdjustment"" AS REAL) / 10000.0;");

            // ═══════════════════════════════════════════════════════════════
            // kds_order_lines.Quantity: BIGINT → DECIMAL(18,4)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "Quantity",
                table: "kds_order_lines",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Kitchen-display quantities use scale 4, matching order_lines.Quantity.
            migrationBuilder.Sql(@"UPDATE ""kds_order_lines"" SET
    ""Quantity"" = CAST(""Quantity"" AS REAL) / 10000.0;");

            // ═══════════════════════════════════════════════════════════════
            // cash_movements.Amount: BIGINT → DECIMAL(18,4)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "Amount",
                table: "cash_movements",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Cash movement amounts are monetary and use scale 4. For example, 12,345 becomes
            // 1.2345.
            migrationBuilder.Sql(@"UPDATE ""cash_movements"" SET
    ""Amount"" = CAST(""Amount"" AS REAL) / 10000.0;");

            // ═══════════════════════════════════════════════════════════════
            // calculation_types: Rate → ÷1M (rate18),
            //   MaxDiscountPercent → ÷10000 (percent)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "Rate",
                table: "calculation_types",
                type: "TEXT",
                precision: 18,
                scale: 6,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // MaxDiscountPercent stays nullable and uses scale 4, while Rate above uses scale 6.
            // Each therefore gets its own divisor.
            migrationBuilder.AlterColumn<decimal>(
                name: "MaxDiscountPercent",
                table: "calculation_types",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: true,
                oldClrType: typeof(long),
                oldType: "INTEGER",
                oldNullable: true);

            // Rate is divided by 1,000,000, so 160,000 becomes 0.16. MaxDiscountPercent is divided
            // by 10,000, so 150,000 becomes 15.0, and a NULL stays NULL through the CASE.
            migrationBuilder.Sql(@"UPDATE ""calculation_types"" SET
    ""Rate"" = CAST(""Rate"" AS REAL) / 1000000.0,
    ""MaxDiscountPercent"" = CASE WHEN ""MaxDiscountPercent"" IS NOT NULL
        THEN CAST(""MaxDiscountPercent"" AS REAL) / 10000.0 END;");

            // ═══════════════════════════════════════════════════════════════
            // branch_stock: qty4 → ÷10000
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "ReorderPoint",
                table: "branch_stock",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // All five branch_stock columns use scale 4, so one divisor of 10,000 serves the whole
            // table.
            migrationBuilder.AlterColumn<decimal>(
                name: "MinStockLevel",
                table: "branch_stock",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // MaxStockLevel is retyped here and rescaled together with the others in the UPDATE
            // below.
            migrationBuilder.AlterColumn<decimal>(
                name: "MaxStockLevel",
                table: "branch_stock",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // CurrentStock is non-nullable, so the UPDATE below divides it without a NULL guard.
            migrationBuilder.AlterColumn<decimal>(
                name: "CurrentStock",
                table: "branch_stock",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // CostPrice is the last branch_stock column retyped, so the table's UPDATE follows
            // directly after it.
            migrationBuilder.AlterColumn<decimal>(
                name: "CostPrice",
                table: "branch_stock",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Every column is divided by 10,000. For example, a CurrentStock of 75,000 becomes 7.5
            // and a ReorderPoint of 10,000 becomes 1.0.
            migrationBuilder.Sql(@"UPDATE ""branch_stock"" SET
    ""CurrentStock"" = CAST(""CurrentStock"" AS REAL) / 10000.0,
    ""CostPrice"" = CAST(""CostPrice"" AS REAL) / 10000.0,
    ""MinStockLevel"" = CAST(""MinStockLevel"" AS REAL) / 10000.0,
    ""MaxStockLevel"" = CAST(""MaxStockLevel"" AS REAL) / 10000.0,
    ""ReorderPoint"" = CAST(""ReorderPoint"" AS REAL) / 10000.0;");

            // ═══════════════════════════════════════════════════════════════
            // batch_stock: qty6 → ÷1M (InitialQuantity, RemainingQuantity)
            //              monetary → ÷10000 (CostPerUnit)
            // ═══════════════════════════════════════════════════════════════
            migrationBuilder.AlterColumn<decimal>(
                name: "RemainingQuantity",
                table: "batch_stock",
                type: "TEXT",
                precision: 18,
                scale: 6,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // InitialQuantity uses scale 6, the same as RemainingQuantity, so both share the
            // 1,000,000 divisor.
            migrationBuilder.AlterColumn<decimal>(
                name: "InitialQuantity",
                table: "batch_stock",
                type: "TEXT",
                precision: 18,
                scale: 6,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // CostPerUnit in batch_stock is monetary with scale 4, unlike the two quantity columns
            // above.
            migrationBuilder.AlterColumn<decimal>(
                name: "CostPerUnit",
                table: "batch_stock",
                type: "TEXT",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(long),
                oldType: "INTEGER");

            // Quantities are divided by 1,000,000 and cost by 10,000. For example, a
            // RemainingQuantity of 500,000 becomes 0.5, and a CostPerUnit of 20,000 becomes 2.0.
            migrationBuilder.Sql(@"UPDATE ""batch_stock"" SET
    ""InitialQuantity"" = CAST(""InitialQuantity"" AS REAL) / 1000000.0,
    ""RemainingQuantity"" = CAST(""RemainingQuantity"" AS REAL) / 1000000.0,
    ""CostPerUnit"" = CAST(""CostPerUnit"" AS REAL) / 10000.0;");
        }
    }
}
