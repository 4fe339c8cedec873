/*
 * Clears repeated bootstrap keys in print documents and then enforces one key per tenant through a
 * filtered unique index. The update runs first, so the index is only built once each tenant holds
 * at most one row per key. Down drops the index.
 */
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    [DbContext(typeof(SqliteDbContext))]
    [Migration("20261019074405_AddPrintDocumentBootstrapKeyIndex")]
    /// <inheritdoc />
    public partial class AddPrintDocumentBootstrapKeyIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nulls the key on any row that has an older row with the same tenant and key, with
            // lower Id breaking CreatedAt ties. Example: rows at t1, t2 and t2 with key K keep K
            // only on the t1 row.
            migrationBuilder.Sql(
                @"UPDATE print_documents SET ""BootstrapKey"" = NULL
                  WHERE ""BootstrapKey"" IS NOT NULL
                    AND EXISTS (
                        SELECT 1 FROM print_documents o
                        WHERE o.""TenantId"" = print_documents.""TenantId""
                          AND o.""BootstrapKey"" = print_documents.""BootstrapKey""
                          AND (o.""CreatedAt"" < print_documents.""CreatedAt""
                               OR (o.""CreatedAt"" = print_documents.""CreatedAt""
                                   AND o.""Id"" < print_documents.""Id"")));",
                suppressTransaction: false);

            // The filter leaves rows with a null key, including those cleared above, outside the
            // uniqueness check.
            migrationBuilder.CreateIndex(
                name: "ix_print_documents_tenant_bootstrap_key",
                table: "print_documents",
                columns: new[] { "TenantId", "BootstrapKey" },
                unique: true,
                filter: "\"BootstrapKey\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Keys cleared in Up stay null after this.
            migrationBuilder.DropIndex(
                name: "ix_print_documents_tenant_bootstrap_key",
                table: "print_documents");
        }
    }
}
