/*
 * Builds the catalog database from nothing. Up creates seven tables for users, tenants,
 * user-to-tenant roles, refresh tokens, per-tenant database records, provisioning jobs and a
 * one-row installation manifest. It adds four indexes only after every table exists, and Down
 * drops the same seven tables, whose indexes and constraints go with them. No table declares a
 * foreign key, so columns such as TenantId, UserId or OwnerUserId that name rows elsewhere are
 * plain uuids the database never checks. Any consistency across these tables has to be kept by the
 * code that writes them.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.Catalog
{
    /// <inheritdoc />
    public partial class InitialCatalogSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // RetryCount has a database default of 0, so an insert that leaves it out starts the
            // count at zero. LastError, StartedAt and CompletedAt are nullable, so a job row can
            // be stored with only RequestedAt set. Status is free text up to 30 characters with no
            // check constraint: any value fits, and a longer one is rejected with an error rather
            // than cut short.
            migrationBuilder.CreateTable(
                name: "provisioning_jobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    RetryCount = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                    LastError = table.Column<string>(type: "text", nullable: true),
                    RequestedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_provisioning_jobs", x => x.Id);
                });

            // The token is kept in TokenHash, up to 500 characters, and the unique index created
            // later on that column rejects a second row with the same hash. ExpiresAt and
            // CreatedAt are required, while RevokedAt is nullable, so a token with no revocation
            // time stores NULL there. TerminalId and BoundPrinterId are optional uuids with no
            // foreign key behind them.
            migrationBuilder.CreateTable(
                name: "refresh_tokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    ExpiresAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    RevokedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: true),
                    BoundPrinterId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_refresh_tokens", x => x.Id);
                });

            // The two check constraints below restrict this table to one row in a fixed set of
            // initialization states. MaximumAppCompatVersion is nullable while the minimum is
            // required, so a row can give a lower compatibility bound with no upper one.
            // LastFailureCode is NOT NULL with no default, so every insert must supply some string
            // for it. LeaseGeneration is a 64-bit counter, separate from the 32-bit
            // InitializationGeneration.
            migrationBuilder.CreateTable(
                name: "shared_installation_manifest",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InstallationId = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    SchemaVersion = table.Column<int>(type: "integer", nullable: false),
                    MinimumAppCompatVersion = table.Column<int>(type: "integer", nullable: false),
                    MaximumAppCompatVersion = table.Column<int>(type: "integer", nullable: true),
                    InitializationState = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    InitializationGeneration = table.Column<int>(type: "integer", nullable: false),
                    InitializationOwnerId = table.Column<Guid>(type: "uuid", nullable: true),
                    InitializationStartedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    InitializationCompletedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastFailureCode = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    LastFailureAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ActiveServerId = table.Column<Guid>(type: "uuid", nullable: true),
                    LeaseAcquiredAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LeaseHeartbeatAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LeaseGeneration = table.Column<long>(type: "bigint", nullable: false),
                    LastBackupSetId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_shared_installation_manifest", x => x.Id);
                    // Pins Id to one fixed literal value. Id is also the primary key, so a second
                    // row can never be inserted: at most one manifest row exists, and every change
                    // must update that row rather than add another.
                    table.CheckConstraint("ck_shared_manifest_singleton", "\"Id\" = 'aaaaaaaa-0000-0000-0000-000000000001'");
                    // InitializationState must equal one of four exact, case-sensitive strings, so
                    // 'ready' or 'Pending' fails the write with a check violation. The
                    // 20-character limit already covers the longest value, 'Uninitialized', at 13
                    // characters.
                    table.CheckConstraint("ck_shared_manifest_state", "\"InitializationState\" IN ('Uninitialized','Initializing','Ready','Failed')");
                });

            // Keyed by TenantId alone, so each tenant has at most one database record, and a
            // second insert for the same tenant fails. ServerPort defaults to 5432, PostgreSQL's
            // standard port, when an insert leaves it out. Credentials are stored only as bytea in
            // EncryptedCredentials, with KekId kept beside them. CurrentMigrationVersion is
            // nullable, so a record can exist before any version is written to it.
            migrationBuilder.CreateTable(
                name: "tenant_databases",
                columns: table => new
                {
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ServerHost = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    ServerPort = table.Column<int>(type: "integer", nullable: false, defaultValue: 5432),
                    DatabaseName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    EncryptedCredentials = table.Column<byte[]>(type: "bytea", nullable: false),
                    KekId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    CurrentMigrationVersion = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tenant_databases", x => x.TenantId);
                });

            // The composite primary key on (UserId, TenantId) lets one user belong to many tenants
            // and one tenant have many users. It rejects a second row for the same pair, so
            // changing a user's Role in a tenant means updating the existing row. IsDefaultTenant
            // defaults to false, and the schema sets no limit on how many of one user's rows carry
            // true.
            migrationBuilder.CreateTable(
                name: "tenant_users",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Role = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    IsDefaultTenant = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tenant_users", x => new { x.UserId, x.TenantId });
                });

            // BaseCurrency and DefaultLanguage get the database defaults 'EGP' and 'ar-EG' when an
            // insert omits them; both are capped at 10 characters. OwnerUserId is required but has
            // no foreign key to users, so any uuid is accepted there.
            migrationBuilder.CreateTable(
                name: "tenants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    BaseCurrency = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false, defaultValue: "EGP"),
                    DefaultLanguage = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false, defaultValue: "ar-EG"),
                    Status = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tenants", x => x.Id);
                });

            // IsActive defaults to true and FailedLoginCount to 0, so a user inserted without
            // those columns is active with no failed attempts recorded. LockoutEnd is nullable,
            // and NULL means no lockout time is stored.
            migrationBuilder.CreateTable(
                name: "users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Email = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    FullName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    PasswordHash = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false, defaultValue: true),
                    LockoutEnd = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    FailedLoginCount = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_users", x => x.Id);
                });

            // The index is ordered by Status and then RequestedAt. A query that filters on one
            // Status value can read the matching jobs already sorted by request time, with no
            // separate sort. A filter on RequestedAt alone cannot use the leading column.
            migrationBuilder.CreateIndex(
                name: "IX_provisioning_jobs_Status_RequestedAt",
                table: "provisioning_jobs",
                columns: new[] { "Status", "RequestedAt" });

            // The index is unique, so inserting a refresh token whose hash already exists fails
            // with a unique-violation error. The same index makes a lookup by hash a single index
            // probe.
            migrationBuilder.CreateIndex(
                name: "IX_refresh_tokens_TokenHash",
                table: "refresh_tokens",
                column: "TokenHash",
                unique: true);

            // Non-unique index for finding all tokens of one user in one tenant. Because UserId
            // leads, it also serves lookups by UserId alone, but not by TenantId alone.
            migrationBuilder.CreateIndex(
                name: "IX_refresh_tokens_UserId_TenantId",
                table: "refresh_tokens",
                columns: new[] { "UserId", "TenantId" });

            // Email is unique exactly as stored. PostgreSQL compares the text byte for byte, so
            // two spellings that differ only in letter case count as different addresses, while an
            // exact duplicate fails the insert or update.
            migrationBuilder.CreateIndex(
                name: "IX_users_Email",
                table: "users",
                column: "Email",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the seven tables that Up created. None of them has a foreign key, so the drop
            // order cannot be blocked by a reference. Each table's indexes, primary key and check
            // constraints are removed with it.
            migrationBuilder.DropTable(
                name: "provisioning_jobs");

            migrationBuilder.DropTable(
                name: "refresh_tokens");

            migrationBuilder.DropTable(
                name: "shared_installation_manifest");

            migrationBuilder.DropTable(
                name: "tenant_databases");

            migrationBuilder.DropTable(
                name: "tenant_users");

            migrationBuilder.DropTable(
                name: "tenants");

            migrationBuilder.DropTable(
                name: "users");
        }
    }
}
