/*
 * Adds a required TenderType text column to the tenant payment_methods table, then classifies
 * every existing row in one SQL update. Up must add the column before the update, because the SQL
 * writes into it. Down removes the column again.
 */
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Tenant
{
    /// <inheritdoc />
    [DbContext(typeof(TenantDbContext))]
    [Migration("20261004114104_AddPaymentMethodTenderType")]
    public partial class AddPaymentMethodTenderType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The non-null column with a 20-character limit is filled with 'Electronic' on every
            // existing row when it is added. The update that follows then overwrites each row. Its
            // CASE takes the first matching branch. Rows with IsOnAccount set become Credit
            // regardless of name. Next, Name and NameAr are joined with a space and checked
            // against the electronic patterns. The English patterns are lowercased first and the
            // Arabic-script ones are compared as stored. A name containing 'cash' (or the Arabic
            // pattern in NameAr) becomes Cash. Anything else stays Electronic. For example, "Cash
            // Wallet" matches '%wallet%' first, so it becomes Electronic, not Cash.
            migrationBuilder.AddColumn<string>(
                name: "TenderType",
                table: "payment_methods",
                type: "character varying(20)",
                maxLength: 20,
                nullable: false,
                defaultValue: "Electronic");

            // Backfill based on actual existing data
            // Legacy OnAccount methods -> Credit
            // Common electronic payment methods (Vodafone, InstaPay, wallet, card, etc.) -> Electronic
            // Arabic and English support included
            migrationBuilder.Sql("UPDATE payment_methods\r\n" +
"SET \"TenderType\" = CASE\r\n" +
"    WHEN \"IsOnAccount\" THEN 'Credit'\r\n" +
"    WHEN lower(\"Name\" || ' ' || \"NameAr\") LIKE '%vodafone%'\r\n" +
"      OR lower(\"Name\" || ' ' || \"NameAr\") LIKE '%instapay%'\r\n" +
"      OR lower(\"Name\" || ' ' || \"NameAr\") LIKE '%insta pay%'\r\n" +
"      OR lower(\"Name\" || ' ' || \"NameAr\") LIKE '%wallet%'\r\n" +
"      OR lower(\"Name\" || ' ' || \"NameAr\") LIKE '%card%'\r\n" +
"      OR lower(\"Name\" || ' ' || \"NameAr\") LIKE '%visa%'\r\n" +
"      OR lower(\"Name\" || ' ' || \"NameAr\") LIKE '%etisalat%'\r\n" +
"      OR lower(\"Name\" || ' ' || \"NameAr\") LIKE '%orange%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%فودافون%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%انستاباي%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%إنستاباي%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%انستا باي%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%إنستا باي%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%محفظة%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%محفظه%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%بطاقة%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%بطاقه%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%فيزا%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%اتصالات%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%اورنج%'\r\n" +
"      OR (\"Name\" || ' ' || \"NameAr\") LIKE '%أورنج%'\r\n" +
"        THEN 'Electronic'\r\n" +
"    WHEN lower(\"Name\") LIKE '%cash%' OR \"NameAr\" LIKE '%نقدي%' THEN 'Cash'\r\n" +
"    ELSE 'Electronic'\r\n" +
"END;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored TenderType. Running Up again recomputes
            // the values from IsOnAccount and the names, so any later edits to TenderType are
            // lost.
            migrationBuilder.DropColumn(
                name: "TenderType",
                table: "payment_methods");
        }
    }
}
