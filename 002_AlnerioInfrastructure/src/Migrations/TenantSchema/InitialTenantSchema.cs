/*
 * Creates the whole per-tenant schema in one step. Up builds the tables first, placing every table
 * that carries a foreign key after the table it references, and adds the secondary and unique
 * indexes only once all tables exist. Down drops the tables in the reverse dependency order: every
 * table holding a foreign key goes before the table it points at, so PostgreSQL never refuses a
 * drop because of a live reference. Most rows carry a TenantId, but many cross-table ids are plain
 * uuid columns the database does not check. Several tables map PostgreSQL's xmin as a row version
 * for optimistic concurrency.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Alnerio.Infrastructure.Migrations.TenantSchema
{
    /// <inheritdoc />
    public partial class InitialTenantSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keyed by TenantId, so this table holds at most one row per tenant id. The Pending*
            // columns are nullable beside the required BusinessDayCutoffMinutes and
            // BusinessTimeZoneId, so a row can hold a pending cutoff and time zone, with an
            // instant in PendingBusinessDayFromUtc, without changing the current values.
            // AppliedBackfills and TrialAnchor are nullable free text whose format the database
            // does not enforce.
            migrationBuilder.CreateTable(
                name: "_tenant_metadata",
                columns: table => new
                {
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    BaseCurrency = table.Column<string>(type: "text", nullable: false),
                    DefaultLanguage = table.Column<string>(type: "text", nullable: false),
                    BusinessDayCutoffMinutes = table.Column<int>(type: "integer", nullable: false),
                    PendingBusinessDayCutoffMinutes = table.Column<int>(type: "integer", nullable: true),
                    PendingBusinessTimeZoneId = table.Column<string>(type: "text", nullable: true),
                    PendingBusinessDayFromUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    RequireShiftForSales = table.Column<bool>(type: "boolean", nullable: false),
                    TrialAnchor = table.Column<string>(type: "text", nullable: true),
                    BusinessTimeZoneId = table.Column<string>(type: "text", nullable: false),
                    AppliedBackfills = table.Column<string>(type: "text", nullable: true),
                    ReceiptIssuanceSince = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK__tenant_metadata", x => x.TenantId);
                });

            // Id is a bigint identity with the ALWAYS strategy. PostgreSQL generates every value
            // from its sequence and rejects an insert that supplies its own Id unless the
            // statement says OVERRIDING SYSTEM VALUE. Ids grow with insertion but can have gaps,
            // because values taken by rolled-back transactions are not reused. Payload is jsonb,
            // so PostgreSQL parses it on write and rejects text that is not valid JSON. Action is
            // capped at 256 characters.
            migrationBuilder.CreateTable(
                name: "audit_log",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityAlwaysColumn),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Action = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Payload = table.Column<string>(type: "jsonb", nullable: false),
                    Timestamp = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_audit_log", x => x.Id);
                });

            // AffectedQuantity is numeric(18,6): six digits after the point and at most twelve
            // before it. So 1.2345678 is stored as 1.234568, and a value of 10^12 or more fails
            // with a numeric overflow. ResolvedByUserId, ResolvedAt and ResolutionNotes are
            // nullable, so a row can be stored before any resolution details exist. The check
            // below limits Status, but no constraint ties these columns to it.
            migrationBuilder.CreateTable(
                name: "batch_recalls",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    LotNumber = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    ManufacturerName = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    Reason = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: false),
                    Status = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    AffectedBatchCount = table.Column<int>(type: "integer", nullable: false),
                    AffectedQuantity = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    InitiatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    InitiatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ResolvedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ResolvedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ResolutionNotes = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_batch_recalls", x => x.Id);
                    // Only 'Active' and 'Resolved' are accepted, compared case-sensitively, so
                    // 'active' or 'Closed' fails the insert or update with a check violation.
                    table.CheckConstraint("CK_batch_recalls_Status", "\"Status\" IN ('Active', 'Resolved')");
                });

            // InitialQuantity, RemainingQuantity and CostPerUnit are unconstrained numeric, which
            // keeps whatever decimal scale a value arrives with instead of rounding it. xmin of
            // type xid is PostgreSQL's per-row transaction id, which changes on every update. EF
            // Core uses it as the concurrency token: it puts the value it read into the UPDATE's
            // WHERE clause, so if another transaction changed the batch first, no row matches and
            // the save throws a concurrency exception instead of overwriting. destruction_log
            // later references this table with Restrict.
            migrationBuilder.CreateTable(
                name: "batch_stock",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchNumber = table.Column<string>(type: "text", nullable: false),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ReceivedMovementId = table.Column<Guid>(type: "uuid", nullable: false),
                    InitialQuantity = table.Column<decimal>(type: "numeric", nullable: false),
                    RemainingQuantity = table.Column<decimal>(type: "numeric", nullable: false),
                    CostPerUnit = table.Column<decimal>(type: "numeric", nullable: false),
                    ManufacturerName = table.Column<string>(type: "text", nullable: true),
                    LotNumber = table.Column<string>(type: "text", nullable: true),
                    OriginBatchNumber = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_batch_stock", x => x.Id);
                });

            // CurrentStock and the MinStockLevel, MaxStockLevel and ReorderPoint values are
            // unconstrained numeric with no check constraint, so negative or fractional figures
            // are stored as given. xmin serves as the concurrency token, so two writers that read
            // the same stock row cannot both save: the second save finds a changed xmin and fails,
            // and it must reload before retrying.
            migrationBuilder.CreateTable(
                name: "branch_stock",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    CurrentStock = table.Column<decimal>(type: "numeric", nullable: false),
                    CostPrice = table.Column<decimal>(type: "numeric", nullable: false),
                    MinStockLevel = table.Column<decimal>(type: "numeric", nullable: false),
                    MaxStockLevel = table.Column<decimal>(type: "numeric", nullable: false),
                    ReorderPoint = table.Column<decimal>(type: "numeric", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_branch_stock", x => x.Id);
                });

            // ShiftScope is stored as an integer. CreatedBy is required text, while ModifiedBy and
            // ModifiedAt are nullable, so a branch never edited keeps NULL in both. No database
            // rule limits how many rows have IsDefault set.
            migrationBuilder.CreateTable(
                name: "branches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    ShiftScope = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedBy = table.Column<string>(type: "text", nullable: false),
                    ModifiedBy = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_branches", x => x.Id);
                });

            // Method, Basis and RoundingRule are stored as integers. Rate is unconstrained
            // numeric, so 0.14 and 0.1400 are both kept as given. IsTax and IsSurcharge are
            // independent flags with no check between them, so a row may set both or neither.
            // MaxDiscountPercent is nullable, so a type can be stored without a value there.
            migrationBuilder.CreateTable(
                name: "calculation_types",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    Method = table.Column<int>(type: "integer", nullable: false),
                    Basis = table.Column<int>(type: "integer", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    IsTax = table.Column<bool>(type: "boolean", nullable: false),
                    IsSurcharge = table.Column<bool>(type: "boolean", nullable: false),
                    RoundingRule = table.Column<int>(type: "integer", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsQuickAccess = table.Column<bool>(type: "boolean", nullable: false),
                    MaxDiscountPercent = table.Column<decimal>(type: "numeric", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_calculation_types", x => x.Id);
                });

            // ParentCategoryId is nullable and has no foreign key. Top-level categories keep NULL
            // there, and the database neither checks that a parent exists nor stops a chain of
            // parents from looping back on itself.
            migrationBuilder.CreateTable(
                name: "categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    ParentCategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_categories", x => x.Id);
                });

            // Phone is required while Address, Notes and Tags are nullable. CurrentBalance is a
            // bigint, so unlike the numeric totals on tickets it holds whole numbers only.
            // customer_transactions references this table through a cascading foreign key, so
            // deleting a customer deletes every transaction row of that customer in the same
            // statement.
            migrationBuilder.CreateTable(
                name: "customers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Phone = table.Column<string>(type: "text", nullable: false),
                    Address = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    Tags = table.Column<string>(type: "text", nullable: true),
                    CurrentBalance = table.Column<long>(type: "bigint", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customers", x => x.Id);
                });

            // Kind and Status are unconstrained text, so the database accepts any value in them.
            // PayloadJson is text rather than jsonb, so the database neither parses nor validates
            // it; PayloadVersion is stored beside it. TicketId is optional with no foreign key,
            // and LastError and DoneAt stay NULL until written.
            migrationBuilder.CreateTable(
                name: "deferred_events",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "text", nullable: false),
                    PayloadVersion = table.Column<int>(type: "integer", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: true),
                    PayloadJson = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    LastError = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DoneAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_deferred_events", x => x.Id);
                });

            // HostId is capped at 64 characters, and a later unique index on (TenantId, HostId)
            // lets each host have at most one snapshot row per tenant. A new capture for a known
            // host must therefore update that row, since inserting a second one fails.
            // DiscoveredJson is text the database does not validate.
            migrationBuilder.CreateTable(
                name: "device_snapshots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    HostId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    DiscoveredJson = table.Column<string>(type: "text", nullable: false),
                    CapturedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    AgentPlatform = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    AgentVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_device_snapshots", x => x.Id);
                });

            // FieldValuesJson is jsonb, so invalid JSON is rejected on write. CurrentState is a
            // string of up to 100 characters. EntityTypeId has no foreign key to entity_types, so
            // the database does not check that the type exists.
            migrationBuilder.CreateTable(
                name: "entity_instances",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    EntityTypeId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: false),
                    CurrentState = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    FieldValuesJson = table.Column<string>(type: "jsonb", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_entity_instances", x => x.Id);
                });

            // ScreenType, CanvasWidth and CanvasHeight have database defaults of 'Grid', 800 and
            // 600, which apply only when an insert leaves the column out. BackgroundImageData is
            // text and BackgroundImageVersion a nullable bigint. A later unique index on
            // (TenantId, Name) means renaming a screen to a name already used in the same tenant
            // fails.
            migrationBuilder.CreateTable(
                name: "entity_screens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    EntityTypeId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    ScreenType = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false, defaultValue: "Grid"),
                    CanvasWidth = table.Column<int>(type: "integer", nullable: false, defaultValue: 800),
                    CanvasHeight = table.Column<int>(type: "integer", nullable: false, defaultValue: 600),
                    BackgroundImageData = table.Column<string>(type: "text", nullable: true),
                    BackgroundImageVersion = table.Column<long>(type: "bigint", nullable: true),
                    IconName = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_entity_screens", x => x.Id);
                    // ScreenType must be exactly 'Grid' or 'CustomLayout'. The column default
                    // 'Grid' satisfies this check, so an insert that omits ScreenType still
                    // passes.
                    table.CheckConstraint("CK_entity_screens_ScreenType", "\"ScreenType\" IN ('Grid', 'CustomLayout')");
                });

            // CustomFieldsJson and StatesJson are required text, not jsonb, so the database stores
            // them without parsing; an insert needs some value for each because neither has a
            // default. BootstrapKey is nullable and has no index in this schema.
            migrationBuilder.CreateTable(
                name: "entity_types",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    DefaultState = table.Column<string>(type: "text", nullable: false),
                    CustomFieldsJson = table.Column<string>(type: "text", nullable: false),
                    StatesJson = table.Column<string>(type: "text", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    BootstrapKey = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_entity_types", x => x.Id);
                });

            // Each flag row holds a required FeatureName, IsEnabled and UpdatedAt. The only index
            // on this table is the primary key on Id, so a lookup by FeatureName scans the rows.
            migrationBuilder.CreateTable(
                name: "feature_flags",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    FeatureName = table.Column<string>(type: "text", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_feature_flags", x => x.Id);
                });

            // Each row records a DraftId and Revision together with a RequestId and its
            // OutcomeJson. DraftId has no foreign key to import_drafts, and none of these columns
            // is indexed or unique here.
            migrationBuilder.CreateTable(
                name: "import_draft_commits",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    DraftId = table.Column<Guid>(type: "uuid", nullable: false),
                    Revision = table.Column<int>(type: "integer", nullable: false),
                    RequestId = table.Column<string>(type: "text", nullable: false),
                    OutcomeJson = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_import_draft_commits", x => x.Id);
                });

            // Sheet and SourceRow are required. CellsJson, ResolutionJson and ProblemsJson are
            // required text with no default, so an insert must supply each of them, while
            // OutcomeJson is nullable. Revision is kept on every row as well as on import_drafts,
            // and the database does not relate the two.
            migrationBuilder.CreateTable(
                name: "import_draft_rows",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    DraftId = table.Column<Guid>(type: "uuid", nullable: false),
                    Sheet = table.Column<string>(type: "text", nullable: false),
                    SourceRow = table.Column<int>(type: "integer", nullable: false),
                    CellsJson = table.Column<string>(type: "text", nullable: false),
                    ResolutionJson = table.Column<string>(type: "text", nullable: false),
                    Action = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    ProblemsJson = table.Column<string>(type: "text", nullable: false),
                    Revision = table.Column<int>(type: "integer", nullable: false),
                    OutcomeJson = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_import_draft_rows", x => x.Id);
                });

            // BranchId and StoreId are required, so a draft cannot be stored without them.
            // OptionsJson and OutcomeJson are nullable text, and Revision is a required integer
            // with no default.
            migrationBuilder.CreateTable(
                name: "import_drafts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "text", nullable: false),
                    FileName = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Revision = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    OptionsJson = table.Column<string>(type: "text", nullable: true),
                    OutcomeJson = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_import_drafts", x => x.Id);
                });

            // SKU and Barcode are nullable and not unique at the database level. ItemType,
            // TrackingMode and CostingMethod are free text with no check constraint. xmin is the
            // concurrency token. product_recipes references this table with a cascading key, so
            // deleting an item deletes the recipe lines that use it. recipe_substitute_options
            // cascades from here too, and from those recipe lines, so their substitute options go
            // as well.
            migrationBuilder.CreateTable(
                name: "inventory_items",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    SKU = table.Column<string>(type: "text", nullable: true),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    BaseUomId = table.Column<Guid>(type: "uuid", nullable: false),
                    ItemType = table.Column<string>(type: "text", nullable: false),
                    TrackingMode = table.Column<string>(type: "text", nullable: false),
                    CostingMethod = table.Column<string>(type: "text", nullable: false),
                    Barcode = table.Column<string>(type: "text", nullable: true),
                    AllowNegativeStock = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    ExpiryReminderDays = table.Column<int>(type: "integer", nullable: true),
                    IsControlledSubstance = table.Column<bool>(type: "boolean", nullable: false),
                    WarrantyPeriodMonths = table.Column<int>(type: "integer", nullable: true),
                    StorageLocation = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_inventory_items", x => x.Id);
                });

            // CategoryId and ProductId are both nullable with no check between them, so a row may
            // name a category, a product, both or neither. StationId has no foreign key to
            // kds_stations.
            migrationBuilder.CreateTable(
                name: "kds_station_routings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    StationId = table.Column<Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_kds_station_routings", x => x.Id);
                });

            // TimingThresholds, DisplayConfig and AlertConfig are required text with no default,
            // so every insert must supply all three. AutoBumpMinutes is nullable, so a station may
            // store no value there.
            migrationBuilder.CreateTable(
                name: "kds_stations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    TimingThresholds = table.Column<string>(type: "text", nullable: false),
                    DisplayConfig = table.Column<string>(type: "text", nullable: false),
                    AlertConfig = table.Column<string>(type: "text", nullable: false),
                    AutoBumpMinutes = table.Column<int>(type: "integer", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_kds_stations", x => x.Id);
                });

            // State and Priority are integers. StartedAt, ReadyAt, ServedAt and VoidedAt are
            // separate nullable timestamps, each NULL until written. xmin is the concurrency
            // token, so two writers updating the same kitchen ticket from one read cannot both
            // succeed. kds_order_lines cascades from this table.
            migrationBuilder.CreateTable(
                name: "kds_tickets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StationId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketNumber = table.Column<int>(type: "integer", nullable: false),
                    DisplayNumber = table.Column<string>(type: "text", nullable: false),
                    State = table.Column<int>(type: "integer", nullable: false),
                    Priority = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserName = table.Column<string>(type: "text", nullable: false),
                    BumpedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ReadyAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ServedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    VoidedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    EntityId = table.Column<Guid>(type: "uuid", nullable: true),
                    EntityTypeName = table.Column<string>(type: "text", nullable: true),
                    EntityName = table.Column<string>(type: "text", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_kds_tickets", x => x.Id);
                });

            // MenuId, CategoryId and ProductId are all required, so every entry must name all
            // three, but none has a foreign key and the database does not check that they exist.
            migrationBuilder.CreateTable(
                name: "menu_entries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    MenuId = table.Column<Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_menu_entries", x => x.Id);
                });

            // Only the bilingual names and timestamps live here. menu_entries.MenuId and
            // departments.MenuId refer to menus by id without a foreign key, so deleting a menu
            // leaves those ids in place.
            migrationBuilder.CreateTable(
                name: "menus",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_menus", x => x.Id);
                });

            // Severity is free text and Source is nullable. IsRead is NOT NULL with no database
            // default, so an insert that omits it fails rather than falling back to false.
            migrationBuilder.CreateTable(
                name: "notifications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Message = table.Column<string>(type: "text", nullable: false),
                    Severity = table.Column<string>(type: "text", nullable: false),
                    IsRead = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Source = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_notifications", x => x.Id);
                });

            // TenderType is an integer and IsOnAccount a separate required flag.
            // payments.PaymentMethodId is a text column with no foreign key, so payments are not
            // tied to rows here by the database.
            migrationBuilder.CreateTable(
                name: "payment_methods",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    TenderType = table.Column<int>(type: "integer", nullable: false),
                    IsOnAccount = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payment_methods", x => x.Id);
                });

            // ProductId, VariantId and ModifierId are all required uuids, so every entry must
            // supply all three, and none of them is a foreign key. BasePriceAtWrite is stored next
            // to Price as its own required numeric, and the database does not derive either from
            // the other.
            migrationBuilder.CreateTable(
                name: "price_list_entries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    PriceListId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ModifierId = table.Column<Guid>(type: "uuid", nullable: false),
                    Price = table.Column<decimal>(type: "numeric", nullable: false),
                    BasePriceAtWrite = table.Column<decimal>(type: "numeric", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_price_list_entries", x => x.Id);
                });

            // Only the bilingual names and timestamps are stored here.
            // price_list_entries.PriceListId, departments.PriceListId and the PriceListId columns
            // on order_lines and ticket_timers refer to these rows without a foreign key.
            migrationBuilder.CreateTable(
                name: "price_lists",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_price_lists", x => x.Id);
                });

            // Mode is free text, and OncePerSale and IsActive are required flags.
            // print_document_targets references this table through PrintDocumentId with no delete
            // rule, so a document that still has targets pointing at it cannot be deleted.
            migrationBuilder.CreateTable(
                name: "print_documents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Mode = table.Column<string>(type: "text", nullable: false),
                    BootstrapKey = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    OncePerSale = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_print_documents", x => x.Id);
                });

            // PaperWidth is an integer, and no rule limits how many templates have IsDefault set.
            // print_jobs.TemplateId references this table with no delete rule, so deleting a
            // template fails while any job still points at it.
            migrationBuilder.CreateTable(
                name: "print_templates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    TemplateType = table.Column<string>(type: "text", nullable: false),
                    Content = table.Column<string>(type: "text", nullable: false),
                    PaperWidth = table.Column<int>(type: "integer", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_print_templates", x => x.Id);
                });

            // Each row pairs a category with a printer and a PrintFormat integer. CategoryId and
            // PrinterId are required, but neither is a foreign key.
            migrationBuilder.CreateTable(
                name: "printer_routings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    PrinterId = table.Column<Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    PrintFormat = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_printer_routings", x => x.Id);
                });

            // FallbackPrinterId is a nullable uuid with no foreign key, so the database checks
            // neither that it names another printer nor that a chain of fallbacks ends.
            // ConnectionKind and PrintMode are integers, and ConnectionTarget is required text.
            // print_jobs references printers with a cascading key, so deleting a printer deletes
            // every job queued against it.
            migrationBuilder.CreateTable(
                name: "printers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    DisplayNameAr = table.Column<string>(type: "text", nullable: false),
                    DisplayNameEn = table.Column<string>(type: "text", nullable: false),
                    PrinterType = table.Column<string>(type: "text", nullable: false),
                    PaperWidth = table.Column<int>(type: "integer", nullable: false),
                    HasCutter = table.Column<bool>(type: "boolean", nullable: false),
                    HasCashDrawer = table.Column<bool>(type: "boolean", nullable: false),
                    DrawerKickPolicy = table.Column<string>(type: "text", nullable: false),
                    HostId = table.Column<string>(type: "text", nullable: true),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    FallbackPrinterId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ScopedToServer = table.Column<bool>(type: "boolean", nullable: false),
                    ConnectionKind = table.Column<int>(type: "integer", nullable: false),
                    ConnectionTarget = table.Column<string>(type: "text", nullable: false),
                    PrintMode = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_printers", x => x.Id);
                });

            // MinSelections and MaxSelections are required integers with no check constraint, so
            // the database enforces no relation between them or with IsRequired and AllowMultiple.
            // ProductId has no foreign key to products.
            migrationBuilder.CreateTable(
                name: "product_modifier_groups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false),
                    AllowMultiple = table.Column<bool>(type: "boolean", nullable: false),
                    MinSelections = table.Column<int>(type: "integer", nullable: false),
                    MaxSelections = table.Column<int>(type: "integer", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_modifier_groups", x => x.Id);
                });

            // PriceAdjustment is unconstrained numeric with no check, so it may be zero or
            // negative. ModifierGroupId has no foreign key to product_modifier_groups.
            migrationBuilder.CreateTable(
                name: "product_modifiers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ModifierGroupId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    PriceAdjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_modifiers", x => x.Id);
                });

            // Price is unconstrained numeric. Barcode is nullable and not unique, and ProductId
            // has no foreign key to products.
            migrationBuilder.CreateTable(
                name: "product_variants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    Price = table.Column<decimal>(type: "numeric", nullable: false),
                    Barcode = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_variants", x => x.Id);
                });

            // Price is unconstrained numeric, stored with its own Currency. xmin is the
            // concurrency token. Five later tables reference products. product_images cascades,
            // product_daily_availability uses Restrict, and ModifierGroup, ProductVariant and
            // RecipeLine carry keys with no delete rule. So deleting a product fails while any row
            // in those last four points at it, and otherwise it takes its image along.
            migrationBuilder.CreateTable(
                name: "products",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    ProductType = table.Column<int>(type: "integer", nullable: false),
                    Price = table.Column<decimal>(type: "numeric", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    Barcode = table.Column<string>(type: "text", nullable: true),
                    EtaItemCode = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsReturnable = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<string>(type: "text", nullable: false),
                    ModifiedBy = table.Column<string>(type: "text", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: true),
                    TileColor = table.Column<string>(type: "text", nullable: true),
                    SoldBy = table.Column<int>(type: "integer", nullable: false),
                    UnitCode = table.Column<string>(type: "text", nullable: false),
                    QuantityDecimals = table.Column<int>(type: "integer", nullable: false),
                    ScaleCode = table.Column<string>(type: "text", nullable: true),
                    InventoryUnitFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    TimedBlockMinutes = table.Column<int>(type: "integer", nullable: false),
                    TimedMinimumMinutes = table.Column<int>(type: "integer", nullable: false),
                    TimedGraceMinutes = table.Column<int>(type: "integer", nullable: false),
                    StationEntityTypeId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_products", x => x.Id);
                });

            // Subtotal, InvoiceDiscount, VatAmount, NetTotal and PaidNow are separate
            // unconstrained numeric columns. No check links them, so the database does not verify
            // that the net total adds up. IdempotencyKey and RequestHash are nullable here.
            // purchase_invoice_lines cascades from this table.
            migrationBuilder.CreateTable(
                name: "purchase_invoices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "text", nullable: false),
                    SupplierId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    PurchaseOrderId = table.Column<Guid>(type: "uuid", nullable: true),
                    SupplierInvoiceNumber = table.Column<string>(type: "text", nullable: true),
                    SupplierInvoiceDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Subtotal = table.Column<decimal>(type: "numeric", nullable: false),
                    InvoiceDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    VatAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    PaidNow = table.Column<decimal>(type: "numeric", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: true),
                    RequestHash = table.Column<string>(type: "text", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_invoices", x => x.Id);
                });

            // Status is free text, and ExpectedDeliveryDate is nullable. purchase_order_lines
            // cascades from here, so deleting an order removes its lines.
            // purchase_invoices.PurchaseOrderId has no foreign key, so invoice rows remain after
            // their order is deleted.
            migrationBuilder.CreateTable(
                name: "purchase_orders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    PoNumber = table.Column<string>(type: "text", nullable: false),
                    SupplierId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ExpectedDeliveryDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_orders", x => x.Id);
                });

            // TicketId, SaleRevisionId and Revision are required. PreviousIssuanceId,
            // SourceIssuanceId and SplitFromIssuanceId are nullable uuids pointing at other
            // issuances with no foreign key, so the database checks none of those links. Snapshot
            // is nullable bytea, while SnapshotEncoding, SnapshotVersion and SnapshotBytes beside
            // it are required. The FinalJobs* counts and DeliveryFinalizedAt stay NULL until
            // written, and no index other than the primary key is created for this table.
            migrationBuilder.CreateTable(
                name: "receipt_issuances",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    SaleRevisionId = table.Column<Guid>(type: "uuid", nullable: false),
                    Revision = table.Column<int>(type: "integer", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    DocumentKey = table.Column<string>(type: "text", nullable: false),
                    Kind = table.Column<string>(type: "text", nullable: false),
                    Origin = table.Column<string>(type: "text", nullable: false),
                    DedupKey = table.Column<string>(type: "text", nullable: true),
                    PreviousIssuanceId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceIssuanceId = table.Column<Guid>(type: "uuid", nullable: true),
                    SplitFromIssuanceId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReturnId = table.Column<Guid>(type: "uuid", nullable: true),
                    PaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CopyScope = table.Column<string>(type: "text", nullable: true),
                    CopyContent = table.Column<string>(type: "text", nullable: true),
                    Snapshot = table.Column<byte[]>(type: "bytea", nullable: true),
                    SnapshotEncoding = table.Column<string>(type: "text", nullable: false),
                    SnapshotVersion = table.Column<int>(type: "integer", nullable: false),
                    SnapshotBytes = table.Column<int>(type: "integer", nullable: false),
                    Reconstructed = table.Column<bool>(type: "boolean", nullable: false),
                    TemplateId = table.Column<Guid>(type: "uuid", nullable: true),
                    RuleId = table.Column<Guid>(type: "uuid", nullable: true),
                    EventType = table.Column<string>(type: "text", nullable: true),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    OpensDrawer = table.Column<bool>(type: "boolean", nullable: false),
                    DeliveryState = table.Column<string>(type: "text", nullable: false),
                    DispatchGeneration = table.Column<int>(type: "integer", nullable: false),
                    StateVersion = table.Column<int>(type: "integer", nullable: false),
                    DeliveryFinalizedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    FinalJobsCompleted = table.Column<int>(type: "integer", nullable: true),
                    FinalJobsFailed = table.Column<int>(type: "integer", nullable: true),
                    FinalJobsSuperseded = table.Column<int>(type: "integer", nullable: true),
                    DeliveryUpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ResolvedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    JobCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DuplicatePossible = table.Column<bool>(type: "boolean", nullable: false),
                    LastRecoveryKey = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_receipt_issuances", x => x.Id);
                });

            // SerialNumberRecordId and the SerialNumber text are both required. CustomerReturnId
            // is nullable, and customer_returns.RmaRequestId points the other way. Neither
            // direction has a foreign key, so the database does not keep the two links in step.
            migrationBuilder.CreateTable(
                name: "rma_requests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    SerialNumberRecordId = table.Column<Guid>(type: "uuid", nullable: false),
                    RmaNumber = table.Column<string>(type: "text", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    SerialNumber = table.Column<string>(type: "text", nullable: false),
                    CustomerReturnId = table.Column<Guid>(type: "uuid", nullable: true),
                    DefectDescription = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    RepairNotes = table.Column<string>(type: "text", nullable: true),
                    Resolution = table.Column<string>(type: "text", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ApprovedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CompletedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_rma_requests", x => x.Id);
                });

            // Permissions is a PostgreSQL text[] mapped to List<string>, so a role's permission
            // names sit in one column rather than a join table. The column is NOT NULL, so a role
            // with no permissions must store an empty array, not NULL.
            migrationBuilder.CreateTable(
                name: "roles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsSystemRole = table.Column<bool>(type: "boolean", nullable: false),
                    Permissions = table.Column<List<string>>(type: "text[]", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_roles", x => x.Id);
                });

            // ConditionsJson is required text the database does not parse. rule_actions cascades
            // from this table, so deleting a rule deletes its actions. rule_departments and
            // rule_execution_log hold RuleId without a foreign key, so their rows stay.
            migrationBuilder.CreateTable(
                name: "rule_definitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    EventType = table.Column<string>(type: "text", nullable: false),
                    ConditionsJson = table.Column<string>(type: "text", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsSystem = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    BootstrapKey = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_rule_definitions", x => x.Id);
                });

            // Each row pairs a RuleId with a DepartmentId. Both are required uuids, and neither
            // has a foreign key.
            migrationBuilder.CreateTable(
                name: "rule_departments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    RuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    DepartmentId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_rule_departments", x => x.Id);
                });

            // Id is an identity BY DEFAULT. PostgreSQL fills it from a sequence when an insert
            // omits it, but unlike audit_log's ALWAYS identity it also accepts an explicit value.
            // An explicit value does not advance the sequence, so a later generated Id can equal
            // it and fail the primary key. RuleName and EventType are stored as text, and RuleId
            // has no foreign key, so log rows remain after their rule is deleted.
            migrationBuilder.CreateTable(
                name: "rule_execution_log",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    RuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    RuleName = table.Column<string>(type: "text", nullable: false),
                    EventType = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    ActionsResultJson = table.Column<string>(type: "text", nullable: false),
                    ErrorMessage = table.Column<string>(type: "text", nullable: true),
                    DurationMs = table.Column<int>(type: "integer", nullable: false),
                    ExecutedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_rule_execution_log", x => x.Id);
                });

            // Each row records a TicketId with a Revision, a Fingerprint, the FingerprintVersion
            // and a required Cause. TicketId has no foreign key to tickets.
            migrationBuilder.CreateTable(
                name: "sale_revisions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    Revision = table.Column<int>(type: "integer", nullable: false),
                    Fingerprint = table.Column<string>(type: "text", nullable: false),
                    FingerprintVersion = table.Column<int>(type: "integer", nullable: false),
                    Cause = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sale_revisions", x => x.Id);
                });

            // Prefix, CodeLength, ValueKind, ValueLength and ValueDecimals are plain text and
            // integer columns. No check ties ValueLength or ValueDecimals to CodeLength, so any
            // combination is stored as written.
            migrationBuilder.CreateTable(
                name: "scale_barcode_rules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Prefix = table.Column<string>(type: "text", nullable: false),
                    CodeLength = table.Column<int>(type: "integer", nullable: false),
                    ValueKind = table.Column<int>(type: "integer", nullable: false),
                    ValueLength = table.Column<int>(type: "integer", nullable: false),
                    ValueDecimals = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_scale_barcode_rules", x => x.Id);
                });

            // ReceivedMovementId is required and IssuedMovementId nullable, and neither is a
            // foreign key. xmin is the concurrency token, so two updates to the same serial from
            // one read cannot both commit. SerialNumber is not declared unique.
            migrationBuilder.CreateTable(
                name: "serial_numbers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    SerialNumber = table.Column<string>(type: "text", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    ReceivedMovementId = table.Column<Guid>(type: "uuid", nullable: false),
                    IssuedMovementId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarrantyExpiryDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_serial_numbers", x => x.Id);
                });

            // OpeningBalance and ExpectedCash are required while ActualCash and Variance are
            // nullable, so a shift can be stored before any cash count exists. The database does
            // not compute Variance from the other amounts. DrawerTerminalKey is a required uuid
            // and TerminalId a nullable one. cash_movements cascades from shifts, so deleting a
            // shift deletes its movements.
            migrationBuilder.CreateTable(
                name: "shifts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: true),
                    Scope = table.Column<int>(type: "integer", nullable: false),
                    DrawerTerminalKey = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    OpenedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    OpeningBalance = table.Column<decimal>(type: "numeric", nullable: false),
                    ExpectedCash = table.Column<decimal>(type: "numeric", nullable: false),
                    ActualCash = table.Column<decimal>(type: "numeric", nullable: true),
                    Variance = table.Column<decimal>(type: "numeric", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    ZReportSnapshot = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_shifts", x => x.Id);
                });

            // Each row links a ChildTicketId and DocumentKey to a SourceIssuanceId. All three are
            // required, and none is a foreign key.
            migrationBuilder.CreateTable(
                name: "split_receipt_origins",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChildTicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentKey = table.Column<string>(type: "text", nullable: false),
                    SourceIssuanceId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_split_receipt_origins", x => x.Id);
                });

            // CountType and Status are free text. SubmittedAt, ApprovedAt and ApprovedByUserId are
            // nullable, so a count can be stored before submission details exist.
            // stock_count_lines cascades from this table.
            migrationBuilder.CreateTable(
                name: "stock_counts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    CountNumber = table.Column<string>(type: "text", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    CountType = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    CountedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SubmittedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ApprovedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_counts", x => x.Id);
                });

            // Quantity is stored alongside UomId, with QuantityInBaseUnit beside it. Both are
            // unconstrained numeric, and the database does not derive one from the other.
            // BatchStockId and ReferenceId are nullable uuids without foreign keys.
            // destruction_log references movements with Restrict, so a movement named by a
            // destruction record cannot be deleted.
            migrationBuilder.CreateTable(
                name: "stock_movements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric", nullable: false),
                    UomId = table.Column<Guid>(type: "uuid", nullable: false),
                    QuantityInBaseUnit = table.Column<decimal>(type: "numeric", nullable: false),
                    CostPerUnit = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNumber = table.Column<string>(type: "text", nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    ReasonCode = table.Column<string>(type: "text", nullable: true),
                    BatchStockId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReferenceType = table.Column<string>(type: "text", nullable: true),
                    ReferenceId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_movements", x => x.Id);
                });

            // RequestHash is required here, while IdempotencyKey is nullable. CarryingCost is
            // unconstrained numeric. Source and destination branch and store ids are required with
            // no foreign keys. stock_transfer_lines cascades from this table.
            migrationBuilder.CreateTable(
                name: "stock_transfers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceBranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceStoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    DestinationBranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    DestinationStoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    Number = table.Column<string>(type: "text", nullable: false),
                    CarryingCost = table.Column<decimal>(type: "numeric", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: true),
                    RequestHash = table.Column<string>(type: "text", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_transfers", x => x.Id);
                });

            // BranchId has no foreign key to branches. customer_returns and destruction_log
            // reference stores with Restrict, so a store that has any return or destruction record
            // cannot be deleted until those rows are gone.
            migrationBuilder.CreateTable(
                name: "stores",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    IsSellingStore = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedBy = table.Column<string>(type: "text", nullable: false),
                    ModifiedBy = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stores", x => x.Id);
                });

            // Subtotal, DiscountAmount, VatAmount, NetTotal, CarryingCost and RefundNow are
            // required numeric, and CreditedAmount is nullable. RefundSource, RefundMethodId and
            // the credit-note columns are nullable. RequestHash is required. supplier_return_lines
            // cascades from this table.
            migrationBuilder.CreateTable(
                name: "supplier_returns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "text", nullable: false),
                    SupplierId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    PurchaseInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    Reason = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    RepresentativeName = table.Column<string>(type: "text", nullable: true),
                    Subtotal = table.Column<decimal>(type: "numeric", nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    VatAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    CarryingCost = table.Column<decimal>(type: "numeric", nullable: false),
                    RefundNow = table.Column<decimal>(type: "numeric", nullable: false),
                    RefundSource = table.Column<string>(type: "text", nullable: true),
                    RefundMethodId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreditNoteReference = table.Column<string>(type: "text", nullable: true),
                    CreditNoteDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreditedAmount = table.Column<decimal>(type: "numeric", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: true),
                    RequestHash = table.Column<string>(type: "text", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_supplier_returns", x => x.Id);
                });

            // Amount and BalanceAfter are bigints, so they hold whole numbers only, and Sequence
            // is a bigint on every row. DocumentId, PaymentMethodId, ShiftId and CashMovementId
            // are optional uuids without foreign keys.
            migrationBuilder.CreateTable(
                name: "supplier_transactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    SupplierId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    Sequence = table.Column<long>(type: "bigint", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: false),
                    Amount = table.Column<long>(type: "bigint", nullable: false),
                    BalanceAfter = table.Column<long>(type: "bigint", nullable: false),
                    DocumentType = table.Column<string>(type: "text", nullable: true),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    SupplierReference = table.Column<string>(type: "text", nullable: true),
                    PaymentSource = table.Column<string>(type: "text", nullable: true),
                    PaymentMethodId = table.Column<Guid>(type: "uuid", nullable: true),
                    ShiftId = table.Column<Guid>(type: "uuid", nullable: true),
                    CashMovementId = table.Column<Guid>(type: "uuid", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_supplier_transactions", x => x.Id);
                });

            // CurrentBalance and LedgerSequence are bigints kept on the supplier row itself. The
            // database does not relate them to the Sequence and BalanceAfter columns of
            // supplier_transactions. NameAr and NameEn are required text.
            migrationBuilder.CreateTable(
                name: "suppliers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ContactPerson = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    Address = table.Column<string>(type: "text", nullable: true),
                    PaymentTerms = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CurrentBalance = table.Column<long>(type: "bigint", nullable: false),
                    LedgerSequence = table.Column<long>(type: "bigint", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_suppliers", x => x.Id);
                });

            // Day maps DateOnly to a PostgreSQL date, so it stores no time of day and no zone.
            // ClaimKey is required text.
            migrationBuilder.CreateTable(
                name: "telemetry_daily_claims",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ClaimKey = table.Column<string>(type: "text", nullable: false),
                    Day = table.Column<DateOnly>(type: "date", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_telemetry_daily_claims", x => x.Id);
                });

            // Kind is an integer. Attempts is a required integer with no default, and
            // LastAttemptAt is nullable, so a row can exist with no attempt time recorded.
            migrationBuilder.CreateTable(
                name: "telemetry_outbox",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    PayloadJson = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    LastAttemptAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_telemetry_outbox", x => x.Id);
                });

            // Keyed by its own Id rather than TenantId, so the primary key does not limit a tenant
            // to one settings row. BaseCurrency, DefaultLanguage and RequireShiftForSales also
            // appear on _tenant_metadata, and the database does not keep the copies in step. Every
            // boolean here is NOT NULL with no default, so an insert must supply each one.
            migrationBuilder.CreateTable(
                name: "tenant_settings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessName = table.Column<string>(type: "text", nullable: false),
                    BusinessNameAr = table.Column<string>(type: "text", nullable: true),
                    Address = table.Column<string>(type: "text", nullable: true),
                    AddressAr = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    TaxId = table.Column<string>(type: "text", nullable: true),
                    LogoUrl = table.Column<string>(type: "text", nullable: true),
                    ReceiptFooter = table.Column<string>(type: "text", nullable: true),
                    ReceiptFooterAr = table.Column<string>(type: "text", nullable: true),
                    BaseCurrency = table.Column<string>(type: "text", nullable: false),
                    DefaultLanguage = table.Column<string>(type: "text", nullable: false),
                    RequireShiftForSales = table.Column<bool>(type: "boolean", nullable: false),
                    ShowChangeDuePanel = table.Column<bool>(type: "boolean", nullable: false),
                    ChangeDueAutoDismissSeconds = table.Column<int>(type: "integer", nullable: false),
                    ConfirmUnsentBeforePay = table.Column<bool>(type: "boolean", nullable: false),
                    ShowTillModuleJumps = table.Column<bool>(type: "boolean", nullable: false),
                    ShowClosedTodayTab = table.Column<bool>(type: "boolean", nullable: false),
                    ReopenHeldEntitiesPolicy = table.Column<string>(type: "text", nullable: false),
                    ConfirmPrintJobsAbove = table.Column<int>(type: "integer", nullable: false),
                    PrintKitchenVoidSlips = table.Column<bool>(type: "boolean", nullable: false),
                    TelemetryOptIn = table.Column<bool>(type: "boolean", nullable: false),
                    AutoPrintRefundSlip = table.Column<bool>(type: "boolean", nullable: false),
                    AutoPrintReturnSlip = table.Column<bool>(type: "boolean", nullable: false),
                    RefundReasonRequired = table.Column<bool>(type: "boolean", nullable: false),
                    IsSetupComplete = table.Column<bool>(type: "boolean", nullable: false),
                    BusinessType = table.Column<string>(type: "text", nullable: true),
                    SetupOutcomeJson = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tenant_settings", x => x.Id);
                });

            // BoundPrinterId and DrawerTerminalId are nullable uuids without foreign keys, and
            // HasDrawer is a separate required flag. Kind is required text, and LastSeenAt and
            // AppVersion are nullable.
            migrationBuilder.CreateTable(
                name: "terminals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    BoundPrinterId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastSeenAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    ForceFullscreen = table.Column<bool>(type: "boolean", nullable: false),
                    DrawerTerminalId = table.Column<Guid>(type: "uuid", nullable: true),
                    HasDrawer = table.Column<bool>(type: "boolean", nullable: false),
                    AppVersion = table.Column<string>(type: "text", nullable: true),
                    Kind = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_terminals", x => x.Id);
                });

            // Prefix is at most 8 characters, and PadWidth and ResetPolicy are integers. A later
            // unique index covers (TenantId, SystemKey). tickets and departments reference
            // numerators with Restrict, so a numerator in use by either cannot be deleted.
            migrationBuilder.CreateTable(
                name: "ticket_numerators",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    SystemKey = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Prefix = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    PadWidth = table.Column<int>(type: "integer", nullable: false),
                    ResetPolicy = table.Column<int>(type: "integer", nullable: false),
                    HasIssued = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_numerators", x => x.Id);
                });

            // Color is limited to 7 characters. GroupKey, IsActive and MoneyEffect have database
            // defaults that apply when an insert omits them. A later unique index on (TenantId,
            // GroupKey, Name) allows the same Name under different group keys.
            // ticket_status_values references definitions with Restrict, so a state that any
            // ticket currently holds cannot be deleted.
            migrationBuilder.CreateTable(
                name: "ticket_state_definitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    GroupKey = table.Column<Guid>(type: "uuid", nullable: false, defaultValue: new Guid("00000000-0000-0000-0000-000000000000")),
                    DisplayNameAr = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    DisplayNameEn = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Color = table.Column<string>(type: "character varying(7)", maxLength: 7, nullable: false),
                    IsInitial = table.Column<bool>(type: "boolean", nullable: false),
                    IsTerminal = table.Column<bool>(type: "boolean", nullable: false),
                    IsSystem = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false, defaultValue: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    MoneyEffect = table.Column<int>(type: "integer", nullable: false, defaultValue: 0)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_state_definitions", x => x.Id);
                    // MoneyEffect must lie in the inclusive range 0 to 3. The column default of 0
                    // passes, and 4 or -1 fails the write with a check violation.
                    table.CheckConstraint("CK_ticket_state_definitions_MoneyEffect", "\"MoneyEffect\" BETWEEN 0 AND 3");
                });

            // Later indexes make Code unique per tenant, and BootstrapKey unique per tenant only
            // where it is not NULL. ticket_state_group_ticket_types cascades from groups, while
            // ticket_status_values uses Restrict. So deleting a group removes its ticket-type
            // links, but the whole delete fails if any ticket holds a value in that group.
            migrationBuilder.CreateTable(
                name: "ticket_state_groups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    NameAr = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    NameEn = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    BootstrapKey = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_state_groups", x => x.Id);
                });

            // FromState and ToState are strings of up to 50 characters, not foreign keys, so the
            // database does not check that they name existing states. RequiredPermission is
            // nullable. GroupKey has a database default for inserts that omit it.
            migrationBuilder.CreateTable(
                name: "ticket_state_transitions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    FromState = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    ToState = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    RequiredPermission = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    GroupKey = table.Column<Guid>(type: "uuid", nullable: false, defaultValue: new Guid("00000000-0000-0000-0000-000000000000"))
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_state_transitions", x => x.Id);
                    // Rejects a transition whose FromState equals ToState, so 'Open' to 'Open'
                    // cannot be stored. The comparison is exact, so strings that differ only in
                    // case count as different.
                    table.CheckConstraint("CK_ticket_state_transitions_DifferentStates", "\"FromState\" != \"ToState\"");
                });

            // RatePerHour, BlockMinutes, MinimumMinutes and GraceMinutes are stored on the timer
            // row itself, independent of the product's Timed* columns. StoppedAt, BilledMinutes
            // and PausedAt are nullable while PausedMinutes is required. ContinuesTimerId points
            // at another timer with no foreign key.
            migrationBuilder.CreateTable(
                name: "ticket_timers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductNameAr = table.Column<string>(type: "text", nullable: false),
                    ProductNameEn = table.Column<string>(type: "text", nullable: false),
                    RatePerHour = table.Column<decimal>(type: "numeric", nullable: false),
                    BlockMinutes = table.Column<int>(type: "integer", nullable: false),
                    MinimumMinutes = table.Column<int>(type: "integer", nullable: false),
                    GraceMinutes = table.Column<int>(type: "integer", nullable: false),
                    EntityId = table.Column<Guid>(type: "uuid", nullable: true),
                    State = table.Column<string>(type: "text", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    StoppedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    StartedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoppedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: true),
                    ContinuesTimerId = table.Column<Guid>(type: "uuid", nullable: true),
                    CarriedMinimumMinutes = table.Column<int>(type: "integer", nullable: false),
                    BilledMinutes = table.Column<int>(type: "integer", nullable: true),
                    CancelReason = table.Column<string>(type: "text", nullable: true),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: true),
                    PriceListId = table.Column<Guid>(type: "uuid", nullable: true),
                    PlannedMinutes = table.Column<int>(type: "integer", nullable: true),
                    PausedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    PausedMinutes = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_timers", x => x.Id);
                });

            // ScheduledAtMode is an integer while RequiredEntitiesMode is text.
            // DefaultPrintTemplateId and TicketNumeratorId are nullable without foreign keys.
            // departments reference ticket types with Restrict, while the group links and
            // required-entity rows cascade. So deleting a ticket type that a department uses
            // fails, and otherwise its links go with it.
            migrationBuilder.CreateTable(
                name: "ticket_types",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "text", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    Color = table.Column<string>(type: "text", nullable: false),
                    Icon = table.Column<string>(type: "text", nullable: false),
                    ScheduledAtMode = table.Column<int>(type: "integer", nullable: false),
                    RequiresCustomer = table.Column<bool>(type: "boolean", nullable: false),
                    RequiresAddress = table.Column<bool>(type: "boolean", nullable: false),
                    RequiredEntitiesMode = table.Column<string>(type: "text", nullable: false),
                    DefaultPrintTemplateId = table.Column<Guid>(type: "uuid", nullable: true),
                    TicketNumeratorId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    BootstrapKey = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_types", x => x.Id);
                });

            // Each row ties a Key and Scope to an ActorUserId, a RequestHash and the ResultId. All
            // are required, and TenantId is required too though it comes last. Only the primary
            // key on Id is indexed here.
            migrationBuilder.CreateTable(
                name: "till_write_keys",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Key = table.Column<string>(type: "text", nullable: false),
                    Scope = table.Column<string>(type: "text", nullable: false),
                    ActorUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    RequestHash = table.Column<string>(type: "text", nullable: false),
                    ResultId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_till_write_keys", x => x.Id);
                });

            // ConversionFactor is unconstrained numeric and IsBaseUnit a required flag. The
            // database places no rule on how factors or base units relate across rows that share a
            // GroupName.
            migrationBuilder.CreateTable(
                name: "units_of_measurement",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    GroupName = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    IsBaseUnit = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_units_of_measurement", x => x.Id);
                });

            // Each row pairs a UserProfileId with a DepartmentId. Both are required, and neither
            // has a foreign key.
            migrationBuilder.CreateTable(
                name: "user_departments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    UserProfileId = table.Column<Guid>(type: "uuid", nullable: false),
                    DepartmentId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_departments", x => x.Id);
                });

            // Permissions is a NOT NULL text[] like roles.Permissions, so a profile with no direct
            // permissions stores an empty array. BranchId, RoleId and LastDepartmentId are
            // optional uuids without foreign keys.
            migrationBuilder.CreateTable(
                name: "user_profiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    RoleId = table.Column<Guid>(type: "uuid", nullable: true),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    Permissions = table.Column<List<string>>(type: "text[]", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    StartupScreen = table.Column<string>(type: "text", nullable: true),
                    LastDepartmentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedBy = table.Column<string>(type: "text", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ModifiedBy = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_user_profiles", x => x.Id);
                });

            // Amount and BalanceAfter are bigints, matching customers.CurrentBalance, so they hold
            // whole numbers only. Type is an integer, and Notes is capped at 500 characters, with
            // a longer note rejected. TicketId, ShiftId and PaymentMethodId are optional and
            // unchecked.
            migrationBuilder.CreateTable(
                name: "customer_transactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Amount = table.Column<long>(type: "bigint", nullable: false),
                    BalanceAfter = table.Column<long>(type: "bigint", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: true),
                    ShiftId = table.Column<Guid>(type: "uuid", nullable: true),
                    PaymentMethodId = table.Column<Guid>(type: "uuid", nullable: true),
                    Notes = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customer_transactions", x => x.Id);
                    // CustomerId must name an existing customer, or the insert fails. Deleting a
                    // customer cascades here and removes all of that customer's transaction rows
                    // in the same statement.
                    table.ForeignKey(
                        name: "FK_customer_transactions_customers_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // X, Y, Width and Height are double precision, so they are binary floating-point
            // values rather than exact decimals. BorderRadius is an integer and DisplayText
            // nullable. EntityInstanceId has no foreign key.
            migrationBuilder.CreateTable(
                name: "entity_screen_items",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ScreenId = table.Column<Guid>(type: "uuid", nullable: false),
                    EntityInstanceId = table.Column<Guid>(type: "uuid", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    X = table.Column<double>(type: "double precision", nullable: false),
                    Y = table.Column<double>(type: "double precision", nullable: false),
                    Width = table.Column<double>(type: "double precision", nullable: false),
                    Height = table.Column<double>(type: "double precision", nullable: false),
                    BorderRadius = table.Column<int>(type: "integer", nullable: false),
                    DisplayText = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_entity_screen_items", x => x.Id);
                    // An item must point at an existing screen, and deleting a screen deletes its
                    // items.
                    table.ForeignKey(
                        name: "FK_entity_screen_items_entity_screens_ScreenId",
                        column: x => x.ScreenId,
                        principalTable: "entity_screens",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Quantity is required and RemovalPriceAdjustment is nullable. ProductId has no
            // foreign key to products, so deleting a product leaves its recipe rows in place,
            // while the InventoryItemId key below cascades.
            migrationBuilder.CreateTable(
                name: "product_recipes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric", nullable: false),
                    UomId = table.Column<Guid>(type: "uuid", nullable: false),
                    RemovalPriceAdjustment = table.Column<decimal>(type: "numeric", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_recipes", x => x.Id);
                    // Deleting an inventory item deletes every recipe line that uses it. Through
                    // recipe_substitute_options' cascade from product_recipes, the substitute
                    // options of those lines go too.
                    table.ForeignKey(
                        name: "FK_product_recipes_inventory_items_InventoryItemId",
                        column: x => x.InventoryItemId,
                        principalTable: "inventory_items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Product names, Quantity, UnitCode and ModifiersJson are stored on the KDS line
            // itself. OrderLineId is optional with no foreign key, so these rows do not depend on
            // order_lines. IsVoided is a required flag.
            migrationBuilder.CreateTable(
                name: "kds_order_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    KdsTicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderLineId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProductNameAr = table.Column<string>(type: "text", nullable: false),
                    ProductNameEn = table.Column<string>(type: "text", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric", nullable: false),
                    UnitCode = table.Column<string>(type: "text", nullable: false),
                    ModifiersJson = table.Column<string>(type: "text", nullable: false),
                    CustomizationsJson = table.Column<string>(type: "text", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsVoided = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_kds_order_lines", x => x.Id);
                    // Deleting a KDS ticket deletes its lines in the same statement.
                    table.ForeignKey(
                        name: "FK_kds_order_lines_kds_tickets_KdsTicketId",
                        column: x => x.KdsTicketId,
                        principalTable: "kds_tickets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // CategoryId, DepartmentId and TicketTypeId are optional uuids, and Copies is a
            // required integer with no check. DocumentId is a required uuid without a foreign key,
            // while the nullable PrintDocumentId carries the only foreign key to print_documents.
            migrationBuilder.CreateTable(
                name: "print_document_targets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    Destination = table.Column<string>(type: "text", nullable: false),
                    PrinterId = table.Column<Guid>(type: "uuid", nullable: true),
                    TemplateId = table.Column<Guid>(type: "uuid", nullable: true),
                    Copies = table.Column<int>(type: "integer", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    DepartmentId = table.Column<Guid>(type: "uuid", nullable: true),
                    TicketTypeId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    PrintDocumentId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_print_document_targets", x => x.Id);
                    // No delete rule is given, so the builder's default NoAction applies.
                    // PostgreSQL refuses to delete a print document that is still referenced here,
                    // and a NULL PrintDocumentId is allowed.
                    table.ForeignKey(
                        name: "FK_print_document_targets_print_documents_PrintDocumentId",
                        column: x => x.PrintDocumentId,
                        principalTable: "print_documents",
                        principalColumn: "Id");
                });

            // TerminalId is text while OriginTerminalId is a uuid. AttemptToken, AttemptCount,
            // InFlightSince and DeliveryUncertain sit beside RetryCount, and no constraint relates
            // them. Status is free text, and DataJson is required text the database does not
            // parse.
            migrationBuilder.CreateTable(
                name: "print_jobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    PrinterId = table.Column<Guid>(type: "uuid", nullable: false),
                    TemplateId = table.Column<Guid>(type: "uuid", nullable: true),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: true),
                    TerminalId = table.Column<string>(type: "text", nullable: false),
                    OriginTerminalId = table.Column<Guid>(type: "uuid", nullable: true),
                    MovedFromPrinterId = table.Column<Guid>(type: "uuid", nullable: true),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    IssuanceId = table.Column<Guid>(type: "uuid", nullable: true),
                    DispatchGeneration = table.Column<int>(type: "integer", nullable: true),
                    OpensDrawer = table.Column<bool>(type: "boolean", nullable: false),
                    DrawerKickSentAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    AttemptedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    InFlightSince = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeliveryUncertain = table.Column<bool>(type: "boolean", nullable: false),
                    SupersededAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    AttemptToken = table.Column<Guid>(type: "uuid", nullable: true),
                    AttemptCount = table.Column<int>(type: "integer", nullable: false),
                    LateSuccessAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CopyNumber = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false),
                    ErrorMessage = table.Column<string>(type: "text", nullable: true),
                    RetryCount = table.Column<int>(type: "integer", nullable: false),
                    Priority = table.Column<int>(type: "integer", nullable: false),
                    DataJson = table.Column<string>(type: "text", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SentAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_print_jobs", x => x.Id);
                    // TemplateId is optional, and its key has no delete rule, so PostgreSQL's
                    // default NO ACTION blocks deleting a template that any job still references.
                    table.ForeignKey(
                        name: "FK_print_jobs_print_templates_TemplateId",
                        column: x => x.TemplateId,
                        principalTable: "print_templates",
                        principalColumn: "Id");
                    // Deleting a printer cascades and removes all of its jobs, whatever their
                    // Status.
                    table.ForeignKey(
                        name: "FK_print_jobs_printers_PrinterId",
                        column: x => x.PrinterId,
                        principalTable: "printers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table has a PascalCase name and no TenantId. Each row may belong to a product
            // through the nullable ProductId, and Modifier rows refer to it by ModifierGroupId.
            migrationBuilder.CreateTable(
                name: "ModifierGroup",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false),
                    AllowMultiple = table.Column<bool>(type: "boolean", nullable: false),
                    MinSelections = table.Column<int>(type: "integer", nullable: false),
                    MaxSelections = table.Column<int>(type: "integer", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ModifierGroup", x => x.Id);
                    // With no delete rule, deleting a product fails while any row here still
                    // points at it. Rows with NULL ProductId do not block anything.
                    table.ForeignKey(
                        name: "FK_ModifierGroup_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id");
                });

            // ResetQuantity is numeric(18,4): four decimals and at most fourteen digits before the
            // point, so 2.34567 is stored as 2.3457. Policy and OverSell are limited by the checks
            // below. A later unique index allows one row per (TenantId, ProductId, BranchId).
            migrationBuilder.CreateTable(
                name: "product_daily_availability",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Policy = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    ResetQuantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    OverSell = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ModifiedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_daily_availability", x => x.Id);
                    // OverSell accepts only 'Block' or 'Warn', compared case-sensitively.
                    table.CheckConstraint("CK_product_daily_availability_OverSell", "\"OverSell\" IN ('Block', 'Warn')");
                    // Policy accepts only 'Reset' or 'CarryOver', so 'reset' fails because the
                    // comparison is case-sensitive.
                    table.CheckConstraint("CK_product_daily_availability_Policy", "\"Policy\" IN ('Reset', 'CarryOver')");
                    // Restrict: a product that still has an availability row cannot be deleted
                    // until that row is removed. daily_availability_days in turn blocks deleting
                    // this row while any day references it.
                    table.ForeignKey(
                        name: "FK_product_daily_availability_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // ProductId is both primary key and foreign key, so each product has at most one image
            // row, and a new image for the same product must update that row. Data is required
            // bytea, and Version is an integer stored with it.
            migrationBuilder.CreateTable(
                name: "product_images",
                columns: table => new
                {
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ContentType = table.Column<string>(type: "text", nullable: false),
                    Data = table.Column<byte[]>(type: "bytea", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_images", x => x.ProductId);
                    // Deleting a product deletes its image in the same statement, unless another
                    // reference to the product blocks the whole delete.
                    table.ForeignKey(
                        name: "FK_product_images_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table has a PascalCase name and no TenantId. The nullable ProductId has a
            // foreign key with no delete rule, so a product referenced here cannot be deleted.
            migrationBuilder.CreateTable(
                name: "ProductVariant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    Price = table.Column<decimal>(type: "numeric", nullable: false),
                    Barcode = table.Column<string>(type: "text", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductVariant", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ProductVariant_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id");
                });

            // UnitOfMeasurement is text here rather than a uom id. ProductId is nullable, and its
            // foreign key has no delete rule.
            migrationBuilder.CreateTable(
                name: "RecipeLine",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric", nullable: false),
                    UnitOfMeasurement = table.Column<string>(type: "text", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecipeLine", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RecipeLine_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id");
                });

            // Quantity, BonusQuantity, UnitPrice, LineDiscount, LineNet and UnitCost are separate
            // unconstrained numeric columns, and the database does not compute LineNet or UnitCost
            // from the rest. SerialNumbers is one nullable text value. ReceivedBaseQuantity and
            // PurchaseOrderLineId are nullable.
            migrationBuilder.CreateTable(
                name: "purchase_invoice_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    PurchaseInvoiceId = table.Column<Guid>(type: "uuid", nullable: false),
                    LineNumber = table.Column<int>(type: "integer", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    UomId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric", nullable: false),
                    BonusQuantity = table.Column<decimal>(type: "numeric", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric", nullable: false),
                    LineDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    LineNet = table.Column<decimal>(type: "numeric", nullable: false),
                    UnitCost = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNumber = table.Column<string>(type: "text", nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SerialNumbers = table.Column<string>(type: "text", nullable: true),
                    PurchaseOrderLineId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReceivedBaseQuantity = table.Column<decimal>(type: "numeric", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_invoice_lines", x => x.Id);
                    // Deleting a purchase invoice deletes all of its lines.
                    table.ForeignKey(
                        name: "FK_purchase_invoice_lines_purchase_invoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalTable: "purchase_invoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // QuantityOrdered and QuantityReceived are both required numeric with no check between
            // them, so the received quantity may exceed the ordered one. Status is free text per
            // line.
            migrationBuilder.CreateTable(
                name: "purchase_order_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    PurchaseOrderId = table.Column<Guid>(type: "uuid", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    QuantityOrdered = table.Column<decimal>(type: "numeric", nullable: false),
                    QuantityReceived = table.Column<decimal>(type: "numeric", nullable: false),
                    UomId = table.Column<Guid>(type: "uuid", nullable: false),
                    UnitCost = table.Column<decimal>(type: "numeric", nullable: false),
                    LineNumber = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_order_lines", x => x.Id);
                    // Deleting a purchase order removes all of its lines.
                    table.ForeignKey(
                        name: "FK_purchase_order_lines_purchase_orders_PurchaseOrderId",
                        column: x => x.PurchaseOrderId,
                        principalTable: "purchase_orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ExecutionMode is required text and ContinueOnError a required flag. SortOrder is an
            // integer with no uniqueness per rule.
            migrationBuilder.CreateTable(
                name: "rule_actions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    RuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    ActionType = table.Column<string>(type: "text", nullable: false),
                    ParametersJson = table.Column<string>(type: "text", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    ExecutionMode = table.Column<string>(type: "text", nullable: false),
                    ContinueOnError = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_rule_actions", x => x.Id);
                    // Deleting a rule definition removes its actions.
                    table.ForeignKey(
                        name: "FK_rule_actions_rule_definitions_RuleId",
                        column: x => x.RuleId,
                        principalTable: "rule_definitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Amount is unconstrained numeric, and Reason is required. TerminalId is optional.
            migrationBuilder.CreateTable(
                name: "cash_movements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ShiftId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<string>(type: "text", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    Reason = table.Column<string>(type: "text", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cash_movements", x => x.Id);
                    // ShiftId must name an existing shift, and deleting a shift deletes its cash
                    // movements.
                    table.ForeignKey(
                        name: "FK_cash_movements_shifts_ShiftId",
                        column: x => x.ShiftId,
                        principalTable: "shifts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SystemQuantity, PhysicalQuantity and VarianceQuantity are all stored as written. No
            // check ties VarianceQuantity to the other two, so the writer decides both its value
            // and its sign.
            migrationBuilder.CreateTable(
                name: "stock_count_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    StockCountId = table.Column<Guid>(type: "uuid", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    SystemQuantity = table.Column<decimal>(type: "numeric", nullable: false),
                    PhysicalQuantity = table.Column<decimal>(type: "numeric", nullable: false),
                    VarianceQuantity = table.Column<decimal>(type: "numeric", nullable: false),
                    Notes = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_count_lines", x => x.Id);
                    // Deleting a stock count deletes its lines.
                    table.ForeignKey(
                        name: "FK_stock_count_lines_stock_counts_StockCountId",
                        column: x => x.StockCountId,
                        principalTable: "stock_counts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Quantity and QuantityInBaseUnit are both stored, and the database does not convert
            // between them. BatchStockId is optional with no foreign key, and SerialNumbers is one
            // nullable text value.
            migrationBuilder.CreateTable(
                name: "stock_transfer_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    StockTransferId = table.Column<Guid>(type: "uuid", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    UomId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric", nullable: false),
                    QuantityInBaseUnit = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchStockId = table.Column<Guid>(type: "uuid", nullable: true),
                    BatchNumber = table.Column<string>(type: "text", nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SerialNumbers = table.Column<string>(type: "text", nullable: true),
                    CarryingCost = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_transfer_lines", x => x.Id);
                    // Deleting a transfer deletes its lines.
                    table.ForeignKey(
                        name: "FK_stock_transfer_lines_stock_transfers_StockTransferId",
                        column: x => x.StockTransferId,
                        principalTable: "stock_transfers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // QuantityReturned is numeric(18,6) and RefundAmount numeric(18,4). ReasonCode and
            // Status are capped at 50 and 30 characters and narrowed further by the checks below.
            // TicketId, OrderLineId, StockMovementId and RmaRequestId are plain uuids, and StoreId
            // is the only foreign key.
            migrationBuilder.CreateTable(
                name: "customer_returns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderLineId = table.Column<Guid>(type: "uuid", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    QuantityReturned = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    ReasonCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Status = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    Notes = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    IsRestockable = table.Column<bool>(type: "boolean", nullable: false),
                    OriginalSerialNumber = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OriginalBatchNumber = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ProcessedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ProcessedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    StockMovementId = table.Column<Guid>(type: "uuid", nullable: true),
                    RefundMethod = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    RefundAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    RmaRequestId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customer_returns", x => x.Id);
                    // QuantityReturned must be strictly positive: 0 fails, while 0.000001, the
                    // smallest step numeric(18,6) can hold, passes.
                    table.CheckConstraint("CK_customer_returns_QuantityReturned", "\"QuantityReturned\" > 0");
                    // ReasonCode must equal one of six exact, case-sensitive strings, so any other
                    // spelling fails the write.
                    table.CheckConstraint("CK_customer_returns_ReasonCode", "\"ReasonCode\" IN ('Defective', 'WrongItem', 'CustomerRequest', 'Expired', 'Damaged', 'Other')");
                    // Status must equal one of four exact strings. No rule enforces the order in
                    // which a row moves between them.
                    table.CheckConstraint("CK_customer_returns_Status", "\"Status\" IN ('Pending', 'Approved', 'Processed', 'Rejected')");
                    // Restrict: a store that has any customer return cannot be deleted.
                    table.ForeignKey(
                        name: "FK_customer_returns_stores_StoreId",
                        column: x => x.StoreId,
                        principalTable: "stores",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // QuantityDestroyed is numeric(18,6). BatchRecallId is optional and has no foreign
            // key, though a filtered index below covers it. StockMovementId and BatchStockId are
            // required, so every destruction row must point at an existing movement and batch.
            migrationBuilder.CreateTable(
                name: "destruction_log",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchStockId = table.Column<Guid>(type: "uuid", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchNumber = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    QuantityDestroyed = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    BatchRecallId = table.Column<Guid>(type: "uuid", nullable: true),
                    DestructionMethod = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Reason = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: false),
                    DestroyedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    WitnessName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    WitnessUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    StockMovementId = table.Column<Guid>(type: "uuid", nullable: false),
                    DestroyedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    Notes = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_destruction_log", x => x.Id);
                    // A batch that has any destruction record cannot be deleted.
                    table.ForeignKey(
                        name: "FK_destruction_log_batch_stock_BatchStockId",
                        column: x => x.BatchStockId,
                        principalTable: "batch_stock",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A stock movement named by a destruction record cannot be deleted, so the
                    // movement behind a destruction stays.
                    table.ForeignKey(
                        name: "FK_destruction_log_stock_movements_StockMovementId",
                        column: x => x.StockMovementId,
                        principalTable: "stock_movements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A store that has destruction records cannot be deleted; with
                    // customer_returns' key, that gives stores two Restrict references.
                    table.ForeignKey(
                        name: "FK_destruction_log_stores_StoreId",
                        column: x => x.StoreId,
                        principalTable: "stores",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // PurchaseInvoiceLineId and BatchStockId are optional uuids without foreign keys.
            // PricePreset is nullable text, and CarryingCost is required numeric.
            migrationBuilder.CreateTable(
                name: "supplier_return_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    SupplierReturnId = table.Column<Guid>(type: "uuid", nullable: false),
                    LineNumber = table.Column<int>(type: "integer", nullable: false),
                    InventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    UomId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric", nullable: false),
                    QuantityInBaseUnit = table.Column<decimal>(type: "numeric", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric", nullable: false),
                    LineNet = table.Column<decimal>(type: "numeric", nullable: false),
                    PricePreset = table.Column<string>(type: "text", nullable: true),
                    PurchaseInvoiceLineId = table.Column<Guid>(type: "uuid", nullable: true),
                    BatchStockId = table.Column<Guid>(type: "uuid", nullable: true),
                    BatchNumber = table.Column<string>(type: "text", nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SerialNumbers = table.Column<string>(type: "text", nullable: true),
                    CarryingCost = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_supplier_return_lines", x => x.Id);
                    // Deleting a supplier return deletes its lines.
                    table.ForeignKey(
                        name: "FK_supplier_return_lines_supplier_returns_SupplierReturnId",
                        column: x => x.SupplierReturnId,
                        principalTable: "supplier_returns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Money totals are numeric(18,4), so each keeps four decimals and values of 10^14 or
            // more fail. ReportedSales, VoidedTotal and ReportedTax default to 0 when an insert
            // omits them. SalesChanged is a stored generated column: PostgreSQL recomputes it on
            // every insert and update from State, GrandTotal, TotalTax, ReportedSales and
            // ReportedTax, and rejects any direct write to it. xmin is the concurrency token.
            migrationBuilder.CreateTable(
                name: "tickets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketNumber = table.Column<int>(type: "integer", nullable: false),
                    TicketNumeratorId = table.Column<Guid>(type: "uuid", nullable: false),
                    PeriodKey = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    DisplayNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    State = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Subtotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalTax = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalDiscount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    GrandTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalPaid = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    RemainingBalance = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Currency = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SoldAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    VoidedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    VoidShiftId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReportedSales = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false, defaultValue: 0m),
                    VoidedTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false, defaultValue: 0m),
                    ReportedTax = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false, defaultValue: 0m),
                    ReportedInZ = table.Column<bool>(type: "boolean", nullable: false),
                    SalesChanged = table.Column<bool>(type: "boolean", nullable: false, computedColumnSql: "CASE WHEN \"State\" IN ('Paid', 'Closed') THEN (\"GrandTotal\" <> \"ReportedSales\" OR \"TotalTax\" <> \"ReportedTax\") ELSE (\"ReportedSales\" <> 0 OR \"ReportedTax\" <> 0) END", stored: true),
                    SentToKitchenAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    ShiftId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    TicketTypeId = table.Column<Guid>(type: "uuid", nullable: false),
                    details_scheduled_at = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    details_delivery_address = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    details_requires_customer = table.Column<bool>(type: "boolean", nullable: false),
                    details_requires_address = table.Column<bool>(type: "boolean", nullable: false),
                    details_requires_scheduled_at = table.Column<bool>(type: "boolean", nullable: false),
                    details_required_entity_type_ids = table.Column<string>(type: "text", nullable: false, defaultValue: ""),
                    DepartmentId = table.Column<Guid>(type: "uuid", nullable: true),
                    EntryEntityLinkId = table.Column<Guid>(type: "uuid", nullable: true),
                    SplitFromTicketId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tickets", x => x.Id);
                    // State must be one of six exact names. The IX_tickets_Live filter below lists
                    // four of them and leaves 'Closed' and 'Voided' out of that index.
                    table.CheckConstraint("CK_tickets_State", "\"State\" IN ('New', 'Open', 'Locked', 'Paid', 'Closed', 'Voided')");
                    // TicketNumeratorId is required and restricted, so every ticket needs an
                    // existing numerator, and a numerator cannot be deleted while any ticket uses
                    // it.
                    table.ForeignKey(
                        name: "FK_tickets_ticket_numerators_TicketNumeratorId",
                        column: x => x.TicketNumeratorId,
                        principalTable: "ticket_numerators",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Names are capped at 60 characters and Color at 7. TicketTypeId is required and
            // TicketNumeratorId optional, both with Restrict keys. ReceiptPrinterId, PriceListId
            // and MenuId are optional uuids without foreign keys. ConfirmUnsentBeforePay is a
            // nullable bool that can hold true, false or NULL, while tenant_settings has a
            // required column of the same name.
            migrationBuilder.CreateTable(
                name: "departments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    NameEn = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    Color = table.Column<string>(type: "character varying(7)", maxLength: 7, nullable: false),
                    Icon = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    TicketTypeId = table.Column<Guid>(type: "uuid", nullable: false),
                    EntryMode = table.Column<int>(type: "integer", nullable: false),
                    TicketNumeratorId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReceiptPrinterId = table.Column<Guid>(type: "uuid", nullable: true),
                    PriceListId = table.Column<Guid>(type: "uuid", nullable: true),
                    MenuId = table.Column<Guid>(type: "uuid", nullable: true),
                    ConfirmUnsentBeforePay = table.Column<bool>(type: "boolean", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false, defaultValue: true),
                    BootstrapKey = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_departments", x => x.Id);
                    // A department with NULL TicketNumeratorId is allowed, and a numerator named
                    // by any department cannot be deleted.
                    table.ForeignKey(
                        name: "FK_departments_ticket_numerators_TicketNumeratorId",
                        column: x => x.TicketNumeratorId,
                        principalTable: "ticket_numerators",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A ticket type that any department uses cannot be deleted.
                    table.ForeignKey(
                        name: "FK_departments_ticket_types_TicketTypeId",
                        column: x => x.TicketTypeId,
                        principalTable: "ticket_types",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Links a state group to a ticket type, with IsMain defaulting to false. Later indexes
            // make (GroupId, TicketTypeId) unique and allow at most one IsMain row per (TenantId,
            // TicketTypeId).
            migrationBuilder.CreateTable(
                name: "ticket_state_group_ticket_types",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketTypeId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsMain = table.Column<bool>(type: "boolean", nullable: false, defaultValue: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_state_group_ticket_types", x => x.Id);
                    // Deleting the group removes its links to ticket types.
                    table.ForeignKey(
                        name: "FK_ticket_state_group_ticket_types_ticket_state_groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "ticket_state_groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting the ticket type removes its links to groups as well, so a link
                    // never outlives either side.
                    table.ForeignKey(
                        name: "FK_ticket_state_group_ticket_types_ticket_types_TicketTypeId",
                        column: x => x.TicketTypeId,
                        principalTable: "ticket_types",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SortOrder orders the rows for one ticket type. EntityTypeId has no foreign key to
            // entity_types.
            migrationBuilder.CreateTable(
                name: "ticket_type_required_entity_types",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketTypeId = table.Column<Guid>(type: "uuid", nullable: false),
                    EntityTypeId = table.Column<Guid>(type: "uuid", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_type_required_entity_types", x => x.Id);
                    // Deleting a ticket type deletes these rows.
                    table.ForeignKey(
                        name: "FK_ticket_type_required_entity_types_ticket_types_TicketTypeId",
                        column: x => x.TicketTypeId,
                        principalTable: "ticket_types",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each option names a substitute inventory item and a required PriceAdjustment for one
            // recipe line.
            migrationBuilder.CreateTable(
                name: "recipe_substitute_options",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductRecipeId = table.Column<Guid>(type: "uuid", nullable: false),
                    SubstituteInventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    PriceAdjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_recipe_substitute_options", x => x.Id);
                    // Deleting an inventory item removes every option that offers it as a
                    // substitute. The constraint name is cut and ends in '~' because PostgreSQL
                    // limits identifiers to 63 bytes.
                    table.ForeignKey(
                        name: "FK_recipe_substitute_options_inventory_items_SubstituteInvento~",
                        column: x => x.SubstituteInventoryItemId,
                        principalTable: "inventory_items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a product_recipes row removes all of its substitute options.
                    table.ForeignKey(
                        name: "FK_recipe_substitute_options_product_recipes_ProductRecipeId",
                        column: x => x.ProductRecipeId,
                        principalTable: "product_recipes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table has a PascalCase name and no TenantId. ModifierGroupId is nullable.
            migrationBuilder.CreateTable(
                name: "Modifier",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    PriceAdjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    ModifierGroupId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Modifier", x => x.Id);
                    // With no delete rule, a ModifierGroup row cannot be deleted while any
                    // modifier still references it.
                    table.ForeignKey(
                        name: "FK_Modifier_ModifierGroup_ModifierGroupId",
                        column: x => x.ModifierGroupId,
                        principalTable: "ModifierGroup",
                        principalColumn: "Id");
                });

            // All quantity columns are numeric(18,4). StoreId is nullable while ProductId and
            // BranchId are required, and UnitCode is at most 8 characters. ClosedAt and CloseKind
            // are nullable. The database stores Remaining as written rather than deriving it from
            // Opening, Added, Corrected, Sold and GivenBack.
            migrationBuilder.CreateTable(
                name: "daily_availability_days",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StoreId = table.Column<Guid>(type: "uuid", nullable: true),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    AvailabilityId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessDate = table.Column<DateOnly>(type: "date", nullable: false),
                    UnitCode = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    Opening = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Added = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Corrected = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Sold = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    GivenBack = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Remaining = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Sequence = table.Column<int>(type: "integer", nullable: false),
                    OpenedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ClosedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CloseKind = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    Leftover = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Carried = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    WrittenOffBase = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    WriteOffStatus = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_daily_availability_days", x => x.Id);
                    // CloseKind may be NULL or one of three exact strings. The explicit NULL
                    // branch lets an open day, which has no close kind yet, pass the check.
                    table.CheckConstraint("CK_daily_availability_days_CloseKind", "\"CloseKind\" IS NULL OR \"CloseKind\" IN ('Reset', 'CarryOver', 'Deactivated')");
                    // WriteOffStatus is required and limited to six exact strings.
                    table.CheckConstraint("CK_daily_availability_days_WriteOffStatus", "\"WriteOffStatus\" IN ('None', 'Posted', 'Partial', 'NotLinked', 'FeatureOff', 'NotPosted')");
                    // Restrict: an availability row cannot be deleted while any day references it.
                    // The name ends in '~' because it was cut to PostgreSQL's 63-byte identifier
                    // limit.
                    table.ForeignKey(
                        name: "FK_daily_availability_days_product_daily_availability_Availabi~",
                        column: x => x.AvailabilityId,
                        principalTable: "product_daily_availability",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Product names, UnitPrice and Currency are stored on the line, separate from the
            // products row. ModifierTotal, CustomizationTotal and TotalPrice are separate numeric
            // columns the database does not derive. DailyDrawn and DrawnUnitFactor are nullable
            // numerics. order_line_modifiers and order_line_recipe_customizations cascade from
            // this table.
            migrationBuilder.CreateTable(
                name: "order_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductNameAr = table.Column<string>(type: "text", nullable: false),
                    ProductNameEn = table.Column<string>(type: "text", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "numeric", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric", nullable: false),
                    UnitCode = table.Column<string>(type: "text", nullable: false),
                    ModifierTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    TotalPrice = table.Column<decimal>(type: "numeric", nullable: false),
                    State = table.Column<string>(type: "text", nullable: false),
                    SerialNumber = table.Column<string>(type: "text", nullable: true),
                    BatchNumber = table.Column<string>(type: "text", nullable: true),
                    BatchExpiryDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    UnitCost = table.Column<decimal>(type: "numeric", nullable: true),
                    SentAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    TimerId = table.Column<Guid>(type: "uuid", nullable: true),
                    TimedMinutes = table.Column<int>(type: "integer", nullable: true),
                    PriceListId = table.Column<Guid>(type: "uuid", nullable: true),
                    DailyDrawn = table.Column<decimal>(type: "numeric", nullable: true),
                    DrawnUnitFactor = table.Column<decimal>(type: "numeric", nullable: true),
                    CustomizationTotal = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_order_lines", x => x.Id);
                    // Deleting a ticket deletes its order lines, and those deletions cascade on to
                    // their modifiers and recipe customizations.
                    table.ForeignKey(
                        name: "FK_order_lines_tickets_TicketId",
                        column: x => x.TicketId,
                        principalTable: "tickets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PaymentMethodId is text, not a uuid, and has no foreign key, with PaymentMethodName
            // stored beside it. ChangeAmount is required numeric. ShiftId and NoDrawerShiftId are
            // optional.
            migrationBuilder.CreateTable(
                name: "payments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    PaymentMethodId = table.Column<string>(type: "text", nullable: false),
                    PaymentMethodName = table.Column<string>(type: "text", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    ChangeAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    PaidAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    PaymentType = table.Column<string>(type: "text", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "text", nullable: true),
                    Reason = table.Column<string>(type: "text", nullable: true),
                    ShiftId = table.Column<Guid>(type: "uuid", nullable: true),
                    NoDrawerShiftId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payments", x => x.Id);
                    // Deleting a ticket deletes its payments.
                    table.ForeignKey(
                        name: "FK_payments_tickets_TicketId",
                        column: x => x.TicketId,
                        principalTable: "tickets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // NameAr, NameEn, Rate and IsTax are stored here next to CalculationTypeId, which has
            // no foreign key, so these values do not depend on the calculation_types row. Rate is
            // nullable.
            migrationBuilder.CreateTable(
                name: "ticket_calculations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    CalculationTypeId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: false),
                    IsTax = table.Column<bool>(type: "boolean", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_calculations", x => x.Id);
                    // Deleting a ticket deletes its calculations.
                    table.ForeignKey(
                        name: "FK_ticket_calculations_tickets_TicketId",
                        column: x => x.TicketId,
                        principalTable: "tickets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // EntityTypeName and EntityName are required and capped at 200 characters, and
            // EntityTypeId is nullable. tickets.EntryEntityLinkId refers to rows here without a
            // foreign key.
            migrationBuilder.CreateTable(
                name: "ticket_entity_links",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    EntityId = table.Column<Guid>(type: "uuid", nullable: false),
                    EntityTypeId = table.Column<Guid>(type: "uuid", nullable: true),
                    EntityTypeName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    EntityName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_entity_links", x => x.Id);
                    // Deleting a ticket deletes its entity links.
                    table.ForeignKey(
                        name: "FK_ticket_entity_links_tickets_TicketId",
                        column: x => x.TicketId,
                        principalTable: "tickets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // FromStateId is nullable while ToStateId is required, so an entry can record no
            // previous state. Source is an integer. GroupId and the state ids have no foreign keys
            // here, unlike ticket_status_values.
            migrationBuilder.CreateTable(
                name: "ticket_status_history",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: false),
                    FromStateId = table.Column<Guid>(type: "uuid", nullable: true),
                    ToStateId = table.Column<Guid>(type: "uuid", nullable: false),
                    At = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Source = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_status_history", x => x.Id);
                    // Deleting a ticket deletes its status history.
                    table.ForeignKey(
                        name: "FK_ticket_status_history_tickets_TicketId",
                        column: x => x.TicketId,
                        principalTable: "tickets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A later unique index on (TicketId, GroupId) rejects a second row for the same pair,
            // so changing a ticket's state within a group means updating this row. xmin is the
            // concurrency token, so two concurrent changes from one read cannot both commit.
            migrationBuilder.CreateTable(
                name: "ticket_status_values",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: false),
                    StateId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChangedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ChangedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Source = table.Column<int>(type: "integer", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_status_values", x => x.Id);
                    // A state definition that any ticket currently holds cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ticket_status_values_ticket_state_definitions_StateId",
                        column: x => x.StateId,
                        principalTable: "ticket_state_definitions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A state group in which any ticket holds a value cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ticket_status_values_ticket_state_groups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "ticket_state_groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting a ticket removes its status values. The Restrict keys above only
                    // block deleting the definition or group, not the ticket.
                    table.ForeignKey(
                        name: "FK_ticket_status_values_tickets_TicketId",
                        column: x => x.TicketId,
                        principalTable: "tickets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Name and Value are required text, and no index makes a tag name unique per ticket.
            migrationBuilder.CreateTable(
                name: "ticket_tags",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    TicketId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ticket_tags", x => x.Id);
                    // Deleting a ticket deletes its tags.
                    table.ForeignKey(
                        name: "FK_ticket_tags_tickets_TicketId",
                        column: x => x.TicketId,
                        principalTable: "tickets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Joins departments to entity screens, and a later unique index permits each pair
            // once.
            migrationBuilder.CreateTable(
                name: "department_entity_screens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    DepartmentId = table.Column<Guid>(type: "uuid", nullable: false),
                    EntityScreenId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_department_entity_screens", x => x.Id);
                    // Deleting a department removes its screen links.
                    table.ForeignKey(
                        name: "FK_department_entity_screens_departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // An entity screen linked to any department cannot be deleted, which also
                    // blocks the cascade that would have removed its entity_screen_items.
                    table.ForeignKey(
                        name: "FK_department_entity_screens_entity_screens_EntityScreenId",
                        column: x => x.EntityScreenId,
                        principalTable: "entity_screens",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Quantity, RemainingBefore and RemainingAfter are numeric(18,4). TerminalId and
            // IdempotencyKey are optional, and the key is capped at 100 characters and unique per
            // tenant when present.
            migrationBuilder.CreateTable(
                name: "daily_availability_adjustments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    DayId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    RemainingBefore = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    RemainingAfter = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: true),
                    At = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    IdempotencyKey = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_daily_availability_adjustments", x => x.Id);
                    // Kind must be 'Add', 'Set' or 'Reopen', and the 10-character limit fits all
                    // three.
                    table.CheckConstraint("CK_daily_availability_adjustments_Kind", "\"Kind\" IN ('Add', 'Set', 'Reopen')");
                    // Deleting a day removes its adjustments in the same statement.
                    table.ForeignKey(
                        name: "FK_daily_availability_adjustments_daily_availability_days_DayId",
                        column: x => x.DayId,
                        principalTable: "daily_availability_days",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ModifierId has no foreign key, and NameAr, NameEn and PriceAdjustment are stored on
            // the row.
            migrationBuilder.CreateTable(
                name: "order_line_modifiers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderLineId = table.Column<Guid>(type: "uuid", nullable: false),
                    ModifierId = table.Column<Guid>(type: "uuid", nullable: false),
                    NameAr = table.Column<string>(type: "text", nullable: false),
                    NameEn = table.Column<string>(type: "text", nullable: false),
                    PriceAdjustment = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_order_line_modifiers", x => x.Id);
                    // Deleting an order line deletes its modifiers.
                    table.ForeignKey(
                        name: "FK_order_line_modifiers_order_lines_OrderLineId",
                        column: x => x.OrderLineId,
                        principalTable: "order_lines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Action is an integer. The Original* columns are required while the Substitute*
            // columns are nullable, so a row may record a change with no substitute item.
            // PriceAdjustment is required.
            migrationBuilder.CreateTable(
                name: "order_line_recipe_customizations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TenantId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderLineId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductRecipeId = table.Column<Guid>(type: "uuid", nullable: false),
                    OriginalInventoryItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    OriginalNameAr = table.Column<string>(type: "text", nullable: false),
                    OriginalNameEn = table.Column<string>(type: "text", nullable: false),
                    OriginalQuantity = table.Column<decimal>(type: "numeric", nullable: false),
                    OriginalUomId = table.Column<Guid>(type: "uuid", nullable: false),
                    Action = table.Column<int>(type: "integer", nullable: false),
                    SubstituteInventoryItemId = table.Column<Guid>(type: "uuid", nullable: true),
                    SubstituteNameAr = table.Column<string>(type: "text", nullable: true),
                    SubstituteNameEn = table.Column<string>(type: "text", nullable: true),
                    PriceAdjustment = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_order_line_recipe_customizations", x => x.Id);
                    // Deleting an order line deletes its recipe customizations.
                    table.ForeignKey(
                        name: "FK_order_line_recipe_customizations_order_lines_OrderLineId",
                        column: x => x.OrderLineId,
                        principalTable: "order_lines",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // All three audit_log indexes lead with TenantId: this one finds a tenant's rows, the
            // next orders them by Timestamp, and the third narrows them by UserId.
            migrationBuilder.CreateIndex(
                name: "IX_audit_log_TenantId",
                table: "audit_log",
                column: "TenantId");

            // A time-range query for one tenant scans only that tenant's entries, already in
            // Timestamp order.
            migrationBuilder.CreateIndex(
                name: "IX_audit_log_TenantId_Timestamp",
                table: "audit_log",
                columns: new[] { "TenantId", "Timestamp" });

            migrationBuilder.CreateIndex(
                name: "IX_audit_log_TenantId_UserId",
                table: "audit_log",
                columns: new[] { "TenantId", "UserId" });

            // Not unique, so several recalls may share a lot number within a tenant.
            migrationBuilder.CreateIndex(
                name: "IX_batch_recalls_TenantId_LotNumber",
                table: "batch_recalls",
                columns: new[] { "TenantId", "LotNumber" });

            // Filtering by tenant and Status returns recalls already ordered by InitiatedAt.
            migrationBuilder.CreateIndex(
                name: "IX_batch_recalls_TenantId_Status_InitiatedAt",
                table: "batch_recalls",
                columns: new[] { "TenantId", "Status", "InitiatedAt" });

            // PostgreSQL does not index foreign-key columns on its own. This index lets the
            // cascade from a deleted shift find its cash movements without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_cash_movements_ShiftId",
                table: "cash_movements",
                column: "ShiftId");

            // Serves the Restrict check when a store is deleted, so finding a referencing return
            // is an index probe.
            migrationBuilder.CreateIndex(
                name: "IX_customer_returns_StoreId",
                table: "customer_returns",
                column: "StoreId");

            migrationBuilder.CreateIndex(
                name: "IX_customer_returns_TenantId_BranchId",
                table: "customer_returns",
                columns: new[] { "TenantId", "BranchId" });

            // Filtering by tenant and Status returns returns already in CreatedAt order.
            migrationBuilder.CreateIndex(
                name: "IX_customer_returns_TenantId_Status_CreatedAt",
                table: "customer_returns",
                columns: new[] { "TenantId", "Status", "CreatedAt" });

            // Finds a ticket's returns. TicketId is not a foreign key, so this index is the only
            // support for that lookup.
            migrationBuilder.CreateIndex(
                name: "IX_customer_returns_TenantId_TicketId",
                table: "customer_returns",
                columns: new[] { "TenantId", "TicketId" });

            // CustomerId leads, so this index also serves the customer cascade and returns one
            // customer's transactions in CreatedAt order.
            migrationBuilder.CreateIndex(
                name: "IX_customer_transactions_CustomerId_CreatedAt",
                table: "customer_transactions",
                columns: new[] { "CustomerId", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_customer_transactions_ShiftId",
                table: "customer_transactions",
                column: "ShiftId");

            // Backs the cascading key from daily_availability_days. The next index repeats DayId
            // behind TenantId for tenant-scoped lookups.
            migrationBuilder.CreateIndex(
                name: "IX_daily_availability_adjustments_DayId",
                table: "daily_availability_adjustments",
                column: "DayId");

            migrationBuilder.CreateIndex(
                name: "IX_daily_availability_adjustments_TenantId_DayId",
                table: "daily_availability_adjustments",
                columns: new[] { "TenantId", "DayId" });

            // Unique on (TenantId, IdempotencyKey) only for rows that carry a key. Repeating a key
            // within one tenant fails the insert with a unique violation, and the same key in two
            // tenants is allowed. Rows with NULL keys stay out of the index entirely.
            migrationBuilder.CreateIndex(
                name: "UX_daily_availability_adjustments_IdempotencyKey",
                table: "daily_availability_adjustments",
                columns: new[] { "TenantId", "IdempotencyKey" },
                unique: true,
                filter: "\"IdempotencyKey\" IS NOT NULL");

            // Backs the Restrict key to product_daily_availability, so deleting an availability
            // row can check for days quickly.
            migrationBuilder.CreateIndex(
                name: "IX_daily_availability_days_AvailabilityId",
                table: "daily_availability_days",
                column: "AvailabilityId");

            migrationBuilder.CreateIndex(
                name: "IX_daily_availability_days_TenantId_BranchId_BusinessDate",
                table: "daily_availability_days",
                columns: new[] { "TenantId", "BranchId", "BusinessDate" });

            // The name ends in '~' because it was cut to PostgreSQL's 63-byte identifier limit.
            // The index finds a product's days per branch in BusinessDate order.
            migrationBuilder.CreateIndex(
                name: "IX_daily_availability_days_TenantId_ProductId_BranchId_Busines~",
                table: "daily_availability_days",
                columns: new[] { "TenantId", "ProductId", "BranchId", "BusinessDate" });

            // Partial unique index over rows whose ClosedAt is NULL. For a given tenant, product
            // and branch only one open day can exist, so inserting a new open day fails until the
            // current one has ClosedAt set. Closed rows are outside the index, so any number of
            // them can share the same triple.
            migrationBuilder.CreateIndex(
                name: "UX_daily_availability_days_one_open",
                table: "daily_availability_days",
                columns: new[] { "TenantId", "ProductId", "BranchId" },
                unique: true,
                filter: "\"ClosedAt\" IS NULL");

            // Backs the Restrict key from screens, so deleting an entity screen can check for
            // department links quickly.
            migrationBuilder.CreateIndex(
                name: "IX_department_entity_screens_EntityScreenId",
                table: "department_entity_screens",
                column: "EntityScreenId");

            // A department can link a given screen only once, and inserting the same pair again
            // fails.
            migrationBuilder.CreateIndex(
                name: "ix_department_entity_screens_pair",
                table: "department_entity_screens",
                columns: new[] { "DepartmentId", "EntityScreenId" },
                unique: true);

            // BootstrapKey is unique per tenant only when set, and departments with a NULL key are
            // left out of the index.
            migrationBuilder.CreateIndex(
                name: "ix_departments_tenant_bootstrap_key",
                table: "departments",
                columns: new[] { "TenantId", "BootstrapKey" },
                unique: true,
                filter: "\"BootstrapKey\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_departments_TenantId",
                table: "departments",
                column: "TenantId");

            // Returns a tenant's departments in SortOrder order; SortOrder is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_departments_TenantId_SortOrder",
                table: "departments",
                columns: new[] { "TenantId", "SortOrder" });

            migrationBuilder.CreateIndex(
                name: "IX_departments_TicketNumeratorId",
                table: "departments",
                column: "TicketNumeratorId");

            migrationBuilder.CreateIndex(
                name: "IX_departments_TicketTypeId",
                table: "departments",
                column: "TicketTypeId");

            // Covers (TenantId, BatchRecallId) only for rows linked to a recall, so unlinked
            // destructions add no entries.
            migrationBuilder.CreateIndex(
                name: "IX_destruction_log_BatchRecallId",
                table: "destruction_log",
                columns: new[] { "TenantId", "BatchRecallId" },
                filter: "\"BatchRecallId\" IS NOT NULL");

            // Backs the Restrict key to batch_stock, as the next two do for stock_movements and
            // stores.
            migrationBuilder.CreateIndex(
                name: "IX_destruction_log_BatchStockId",
                table: "destruction_log",
                column: "BatchStockId");

            migrationBuilder.CreateIndex(
                name: "IX_destruction_log_StockMovementId",
                table: "destruction_log",
                column: "StockMovementId");

            migrationBuilder.CreateIndex(
                name: "IX_destruction_log_StoreId",
                table: "destruction_log",
                column: "StoreId");

            migrationBuilder.CreateIndex(
                name: "IX_destruction_log_TenantId_DestroyedAt",
                table: "destruction_log",
                columns: new[] { "TenantId", "DestroyedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_destruction_log_TenantId_InventoryItemId",
                table: "destruction_log",
                columns: new[] { "TenantId", "InventoryItemId" });

            // One snapshot per host per tenant: a second insert with the same HostId fails.
            migrationBuilder.CreateIndex(
                name: "IX_device_snapshots_TenantId_HostId",
                table: "device_snapshots",
                columns: new[] { "TenantId", "HostId" },
                unique: true);

            // The three entity_instances indexes all lead with TenantId, adding CurrentState or
            // EntityTypeId for filtered lookups.
            migrationBuilder.CreateIndex(
                name: "IX_entity_instances_TenantId",
                table: "entity_instances",
                column: "TenantId");

            migrationBuilder.CreateIndex(
                name: "IX_entity_instances_TenantId_CurrentState",
                table: "entity_instances",
                columns: new[] { "TenantId", "CurrentState" });

            migrationBuilder.CreateIndex(
                name: "IX_entity_instances_TenantId_EntityTypeId",
                table: "entity_instances",
                columns: new[] { "TenantId", "EntityTypeId" });

            // Backs the cascade from entity_screens.
            migrationBuilder.CreateIndex(
                name: "IX_entity_screen_items_ScreenId",
                table: "entity_screen_items",
                column: "ScreenId");

            // Screen names are unique per tenant and compared case-sensitively, so 'Hall' and
            // 'hall' can both exist.
            migrationBuilder.CreateIndex(
                name: "IX_entity_screens_TenantId_Name",
                table: "entity_screens",
                columns: new[] { "TenantId", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_entity_screens_TenantId_SortOrder",
                table: "entity_screens",
                columns: new[] { "TenantId", "SortOrder" });

            // Backs the cascade from kds_tickets, like the order-line indexes that follow do for
            // their tables.
            migrationBuilder.CreateIndex(
                name: "IX_kds_order_lines_KdsTicketId",
                table: "kds_order_lines",
                column: "KdsTicketId");

            // Backs the no-action key from Modifier to ModifierGroup.
            migrationBuilder.CreateIndex(
                name: "IX_Modifier_ModifierGroupId",
                table: "Modifier",
                column: "ModifierGroupId");

            migrationBuilder.CreateIndex(
                name: "IX_ModifierGroup_ProductId",
                table: "ModifierGroup",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_order_line_modifiers_OrderLineId",
                table: "order_line_modifiers",
                column: "OrderLineId");

            migrationBuilder.CreateIndex(
                name: "IX_order_line_recipe_customizations_OrderLineId",
                table: "order_line_recipe_customizations",
                column: "OrderLineId");

            // Finds a ticket's order lines and backs the ticket cascade.
            migrationBuilder.CreateIndex(
                name: "IX_order_lines_TicketId",
                table: "order_lines",
                column: "TicketId");

            migrationBuilder.CreateIndex(
                name: "IX_payments_TicketId",
                table: "payments",
                column: "TicketId");

            migrationBuilder.CreateIndex(
                name: "IX_print_document_targets_PrintDocumentId",
                table: "print_document_targets",
                column: "PrintDocumentId");

            // Backs the printer cascade. The next index backs the template key, which blocks
            // deleting a template still in use.
            migrationBuilder.CreateIndex(
                name: "IX_print_jobs_PrinterId",
                table: "print_jobs",
                column: "PrinterId");

            migrationBuilder.CreateIndex(
                name: "IX_print_jobs_TemplateId",
                table: "print_jobs",
                column: "TemplateId");

            // Backs the Restrict check that runs when a product is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_product_daily_availability_ProductId",
                table: "product_daily_availability",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_product_daily_availability_TenantId_BranchId",
                table: "product_daily_availability",
                columns: new[] { "TenantId", "BranchId" });

            // One availability configuration per tenant, product and branch: a second insert for
            // the same triple fails.
            migrationBuilder.CreateIndex(
                name: "IX_product_daily_availability_TenantId_ProductId_BranchId",
                table: "product_daily_availability",
                columns: new[] { "TenantId", "ProductId", "BranchId" },
                unique: true);

            // Indexes the only non-key column on product_images that is used for scoping.
            migrationBuilder.CreateIndex(
                name: "IX_product_images_TenantId",
                table: "product_images",
                column: "TenantId");

            // Backs the inventory-item cascade into product_recipes.
            migrationBuilder.CreateIndex(
                name: "IX_product_recipes_InventoryItemId",
                table: "product_recipes",
                column: "InventoryItemId");

            migrationBuilder.CreateIndex(
                name: "IX_ProductVariant_ProductId",
                table: "ProductVariant",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_purchase_invoice_lines_PurchaseInvoiceId",
                table: "purchase_invoice_lines",
                column: "PurchaseInvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_purchase_order_lines_PurchaseOrderId",
                table: "purchase_order_lines",
                column: "PurchaseOrderId");

            // The two recipe_substitute_options indexes back its two cascading keys, one per
            // parent table.
            migrationBuilder.CreateIndex(
                name: "IX_recipe_substitute_options_ProductRecipeId",
                table: "recipe_substitute_options",
                column: "ProductRecipeId");

            migrationBuilder.CreateIndex(
                name: "IX_recipe_substitute_options_SubstituteInventoryItemId",
                table: "recipe_substitute_options",
                column: "SubstituteInventoryItemId");

            migrationBuilder.CreateIndex(
                name: "IX_RecipeLine_ProductId",
                table: "RecipeLine",
                column: "ProductId");

            // Backs the cascade from rule_definitions.
            migrationBuilder.CreateIndex(
                name: "IX_rule_actions_RuleId",
                table: "rule_actions",
                column: "RuleId");

            // The next three indexes back the cascades from stock_counts, stock_transfers and
            // supplier_returns.
            migrationBuilder.CreateIndex(
                name: "IX_stock_count_lines_StockCountId",
                table: "stock_count_lines",
                column: "StockCountId");

            migrationBuilder.CreateIndex(
                name: "IX_stock_transfer_lines_StockTransferId",
                table: "stock_transfer_lines",
                column: "StockTransferId");

            migrationBuilder.CreateIndex(
                name: "IX_supplier_return_lines_SupplierReturnId",
                table: "supplier_return_lines",
                column: "SupplierReturnId");

            // Backs the ticket cascade into ticket_calculations.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_calculations_TicketId",
                table: "ticket_calculations",
                column: "TicketId");

            migrationBuilder.CreateIndex(
                name: "IX_ticket_entity_links_TenantId",
                table: "ticket_entity_links",
                column: "TenantId");

            // Backs the ticket cascade into ticket_entity_links; the TenantId index above is
            // separate.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_entity_links_TicketId",
                table: "ticket_entity_links",
                column: "TicketId");

            // SystemKey is unique per tenant. PostgreSQL treats NULLs as distinct in a unique
            // index, so any number of numerators can have no SystemKey, while two with the same
            // non-null key in one tenant collide.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_numerators_TenantId_SystemKey",
                table: "ticket_numerators",
                columns: new[] { "TenantId", "SystemKey" },
                unique: true);

            // Name is unique within a tenant and GroupKey, and the same Name may repeat under
            // another GroupKey.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_state_definitions_TenantId_GroupKey_Name",
                table: "ticket_state_definitions",
                columns: new[] { "TenantId", "GroupKey", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ticket_state_definitions_TenantId_SortOrder",
                table: "ticket_state_definitions",
                columns: new[] { "TenantId", "SortOrder" });

            // A ticket type joins a given group at most once.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_state_group_ticket_types_GroupId_TicketTypeId",
                table: "ticket_state_group_ticket_types",
                columns: new[] { "GroupId", "TicketTypeId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ticket_state_group_ticket_types_TenantId_TicketTypeId",
                table: "ticket_state_group_ticket_types",
                columns: new[] { "TenantId", "TicketTypeId" });

            migrationBuilder.CreateIndex(
                name: "IX_ticket_state_group_ticket_types_TicketTypeId",
                table: "ticket_state_group_ticket_types",
                column: "TicketTypeId");

            // The IsMain filter keeps only main links in the index, so each tenant and ticket type
            // has at most one main group. Unique indexes are checked row by row, so switching the
            // main group means clearing the old row's IsMain before setting the new one.
            migrationBuilder.CreateIndex(
                name: "UX_ticket_state_group_ticket_types_one_main",
                table: "ticket_state_group_ticket_types",
                columns: new[] { "TenantId", "TicketTypeId" },
                unique: true,
                filter: "\"IsMain\"");

            // BootstrapKey is unique per tenant only where it is not NULL.
            migrationBuilder.CreateIndex(
                name: "ix_ticket_state_groups_tenant_bootstrap_key",
                table: "ticket_state_groups",
                columns: new[] { "TenantId", "BootstrapKey" },
                unique: true,
                filter: "\"BootstrapKey\" IS NOT NULL");

            // Code is unique per tenant, so a second group with the same Code fails.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_state_groups_TenantId_Code",
                table: "ticket_state_groups",
                columns: new[] { "TenantId", "Code" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ticket_state_transitions_TenantId_FromState",
                table: "ticket_state_transitions",
                columns: new[] { "TenantId", "FromState" });

            // A from-to pair is defined once per tenant and group key, and adding it again fails.
            // The reverse direction is a different row and is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_state_transitions_TenantId_GroupKey_FromState_ToState",
                table: "ticket_state_transitions",
                columns: new[] { "TenantId", "GroupKey", "FromState", "ToState" },
                unique: true);

            // Finds tickets whose history reached a given state within a group.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_status_history_TenantId_GroupId_ToStateId",
                table: "ticket_status_history",
                columns: new[] { "TenantId", "GroupId", "ToStateId" });

            // Returns a ticket's history in At order and also backs the ticket cascade.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_status_history_TicketId_At",
                table: "ticket_status_history",
                columns: new[] { "TicketId", "At" });

            // Backs the Restrict key to ticket_state_groups. The next index does the same for
            // state definitions.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_status_values_GroupId",
                table: "ticket_status_values",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_ticket_status_values_StateId",
                table: "ticket_status_values",
                column: "StateId");

            // Finds tickets currently holding a given state in a group.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_status_values_TenantId_GroupId_StateId",
                table: "ticket_status_values",
                columns: new[] { "TenantId", "GroupId", "StateId" });

            // One current value per ticket and group: a second row for the same pair fails.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_status_values_TicketId_GroupId",
                table: "ticket_status_values",
                columns: new[] { "TicketId", "GroupId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ticket_tags_TicketId",
                table: "ticket_tags",
                column: "TicketId");

            // Backs the ticket-type cascade into ticket_type_required_entity_types.
            migrationBuilder.CreateIndex(
                name: "IX_ticket_type_required_entity_types_TicketTypeId",
                table: "ticket_type_required_entity_types",
                column: "TicketTypeId");

            // Finds a branch's tickets by VoidedAt, where NULL VoidedAt values are included too.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_BranchId_VoidedAt",
                table: "tickets",
                columns: new[] { "BranchId", "VoidedAt" });

            // Filtered to tickets with a customer, so tickets with NULL CustomerId add nothing to
            // the index.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_CustomerId",
                table: "tickets",
                column: "CustomerId",
                filter: "\"CustomerId\" IS NOT NULL");

            // Partial index of tickets in New, Open, Locked or Paid, keyed by branch and creation
            // time; a ticket leaves it once its State becomes Closed or Voided. PostgreSQL uses it
            // only when the query's WHERE clause implies this same State filter.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_Live",
                table: "tickets",
                columns: new[] { "BranchId", "CreatedAt" },
                filter: "\"State\" IN ('New', 'Open', 'Locked', 'Paid')");

            // Ticket numbers are unique per tenant, numerator and PeriodKey. The same TicketNumber
            // can repeat under another period or numerator, but a second ticket numbered 7 in the
            // same period of the same numerator fails.
            migrationBuilder.CreateIndex(
                name: "ix_tickets_numbering_unique",
                table: "tickets",
                columns: new[] { "TenantId", "TicketNumeratorId", "PeriodKey", "TicketNumber" },
                unique: true);

            // Holds only tickets whose generated SalesChanged is true. A Paid ticket with
            // GrandTotal 100 and TotalTax 14, reported as 100 and 14, evaluates false and is
            // absent. If GrandTotal becomes 90, it evaluates true and enters. A Voided ticket with
            // ReportedSales 100 is also true, since outside Paid and Closed any nonzero reported
            // figure counts. An Open ticket reported at 0 and 0 is false.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_SalesChanged",
                table: "tickets",
                column: "BranchId",
                filter: "\"SalesChanged\"");

            // Finds a tenant's tickets per branch and State.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_BranchId_State",
                table: "tickets",
                columns: new[] { "TenantId", "BranchId", "State" });

            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_ClosedAt",
                table: "tickets",
                columns: new[] { "TenantId", "ClosedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_CreatedAt",
                table: "tickets",
                columns: new[] { "TenantId", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_CreatedByUserId",
                table: "tickets",
                columns: new[] { "TenantId", "CreatedByUserId" });

            // Finds a tenant's tickets per department and State; DepartmentId is nullable and has
            // no foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_DepartmentId_State",
                table: "tickets",
                columns: new[] { "TenantId", "DepartmentId", "State" });

            // Not unique, so lookups by DisplayNumber can return several tickets.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_DisplayNumber",
                table: "tickets",
                columns: new[] { "TenantId", "DisplayNumber" });

            // Filtered to tickets attached to a shift, so rows with NULL ShiftId are not indexed.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_ShiftId",
                table: "tickets",
                columns: new[] { "TenantId", "ShiftId" },
                filter: "\"ShiftId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_SoldAt",
                table: "tickets",
                columns: new[] { "TenantId", "SoldAt" });

            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_State_CreatedAt",
                table: "tickets",
                columns: new[] { "TenantId", "State", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_tickets_TenantId_TicketTypeId",
                table: "tickets",
                columns: new[] { "TenantId", "TicketTypeId" });

            // Backs the Restrict key to ticket_numerators, so deleting a numerator can check for
            // tickets quickly.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_TicketNumeratorId",
                table: "tickets",
                column: "TicketNumeratorId");

            // Filtered to tickets that carry a VoidShiftId.
            migrationBuilder.CreateIndex(
                name: "IX_tickets_VoidShiftId",
                table: "tickets",
                column: "VoidShiftId",
                filter: "\"VoidShiftId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables that nothing references, and tables holding foreign keys, are dropped first,
            // because PostgreSQL refuses to drop a table while another table's foreign key still
            // points at it. Each drop also removes that table's indexes and constraints.
            migrationBuilder.DropTable(
                name: "_tenant_metadata");

            migrationBuilder.DropTable(
                name: "audit_log");

            migrationBuilder.DropTable(
                name: "batch_recalls");

            migrationBuilder.DropTable(
                name: "branch_stock");

            migrationBuilder.DropTable(
                name: "branches");

            migrationBuilder.DropTable(
                name: "calculation_types");

            // cash_movements goes before shifts, which it references.
            migrationBuilder.DropTable(
                name: "cash_movements");

            migrationBuilder.DropTable(
                name: "categories");

            migrationBuilder.DropTable(
                name: "customer_returns");

            // customer_transactions goes before customers.
            migrationBuilder.DropTable(
                name: "customer_transactions");

            migrationBuilder.DropTable(
                name: "daily_availability_adjustments");

            migrationBuilder.DropTable(
                name: "deferred_events");

            // department_entity_screens goes before both departments and entity_screens.
            migrationBuilder.DropTable(
                name: "department_entity_screens");

            // destruction_log goes before batch_stock, stock_movements and stores, all three of
            // which it references.
            migrationBuilder.DropTable(
                name: "destruction_log");

            migrationBuilder.DropTable(
                name: "device_snapshots");

            migrationBuilder.DropTable(
                name: "entity_instances");

            migrationBuilder.DropTable(
                name: "entity_screen_items");

            migrationBuilder.DropTable(
                name: "entity_types");

            migrationBuilder.DropTable(
                name: "feature_flags");

            migrationBuilder.DropTable(
                name: "import_draft_commits");

            migrationBuilder.DropTable(
                name: "import_draft_rows");

            migrationBuilder.DropTable(
                name: "import_drafts");

            migrationBuilder.DropTable(
                name: "kds_order_lines");

            migrationBuilder.DropTable(
                name: "kds_station_routings");

            migrationBuilder.DropTable(
                name: "kds_stations");

            migrationBuilder.DropTable(
                name: "menu_entries");

            migrationBuilder.DropTable(
                name: "menus");

            // Modifier goes before ModifierGroup.
            migrationBuilder.DropTable(
                name: "Modifier");

            migrationBuilder.DropTable(
                name: "notifications");

            // order_line_modifiers and the next table go before order_lines.
            migrationBuilder.DropTable(
                name: "order_line_modifiers");

            migrationBuilder.DropTable(
                name: "order_line_recipe_customizations");

            migrationBuilder.DropTable(
                name: "payment_methods");

            migrationBuilder.DropTable(
                name: "payments");

            migrationBuilder.DropTable(
                name: "price_list_entries");

            migrationBuilder.DropTable(
                name: "price_lists");

            // print_document_targets and print_jobs go before print_documents, print_templates and
            // printers.
            migrationBuilder.DropTable(
                name: "print_document_targets");

            migrationBuilder.DropTable(
                name: "print_jobs");

            migrationBuilder.DropTable(
                name: "printer_routings");

            // product_images goes before products, as ProductVariant and RecipeLine below also do.
            migrationBuilder.DropTable(
                name: "product_images");

            migrationBuilder.DropTable(
                name: "product_modifier_groups");

            migrationBuilder.DropTable(
                name: "product_modifiers");

            migrationBuilder.DropTable(
                name: "product_variants");

            migrationBuilder.DropTable(
                name: "ProductVariant");

            migrationBuilder.DropTable(
                name: "purchase_invoice_lines");

            migrationBuilder.DropTable(
                name: "purchase_order_lines");

            migrationBuilder.DropTable(
                name: "receipt_issuances");

            // recipe_substitute_options goes before both product_recipes and inventory_items.
            migrationBuilder.DropTable(
                name: "recipe_substitute_options");

            migrationBuilder.DropTable(
                name: "RecipeLine");

            migrationBuilder.DropTable(
                name: "rma_requests");

            migrationBuilder.DropTable(
                name: "roles");

            migrationBuilder.DropTable(
                name: "rule_actions");

            migrationBuilder.DropTable(
                name: "rule_departments");

            migrationBuilder.DropTable(
                name: "rule_execution_log");

            migrationBuilder.DropTable(
                name: "sale_revisions");

            migrationBuilder.DropTable(
                name: "scale_barcode_rules");

            migrationBuilder.DropTable(
                name: "serial_numbers");

            migrationBuilder.DropTable(
                name: "split_receipt_origins");

            migrationBuilder.DropTable(
                name: "stock_count_lines");

            migrationBuilder.DropTable(
                name: "stock_transfer_lines");

            migrationBuilder.DropTable(
                name: "supplier_return_lines");

            migrationBuilder.DropTable(
                name: "supplier_transactions");

            migrationBuilder.DropTable(
                name: "suppliers");

            migrationBuilder.DropTable(
                name: "telemetry_daily_claims");

            migrationBuilder.DropTable(
                name: "telemetry_outbox");

            migrationBuilder.DropTable(
                name: "tenant_settings");

            migrationBuilder.DropTable(
                name: "terminals");

            migrationBuilder.DropTable(
                name: "ticket_calculations");

            migrationBuilder.DropTable(
                name: "ticket_entity_links");

            // ticket_state_group_ticket_types goes before ticket_state_groups and ticket_types.
            migrationBuilder.DropTable(
                name: "ticket_state_group_ticket_types");

            migrationBuilder.DropTable(
                name: "ticket_state_transitions");

            migrationBuilder.DropTable(
                name: "ticket_status_history");

            // ticket_status_values goes before the state definitions, groups and tickets it
            // references.
            migrationBuilder.DropTable(
                name: "ticket_status_values");

            migrationBuilder.DropTable(
                name: "ticket_tags");

            migrationBuilder.DropTable(
                name: "ticket_timers");

            migrationBuilder.DropTable(
                name: "ticket_type_required_entity_types");

            migrationBuilder.DropTable(
                name: "till_write_keys");

            migrationBuilder.DropTable(
                name: "units_of_measurement");

            migrationBuilder.DropTable(
                name: "user_departments");

            migrationBuilder.DropTable(
                name: "user_profiles");

            // From here on the tables are the ones referenced by others, dropped now that
            // everything pointing at them is gone.
            migrationBuilder.DropTable(
                name: "shifts");

            migrationBuilder.DropTable(
                name: "customers");

            // daily_availability_days goes after its adjustments and before
            // product_daily_availability.
            migrationBuilder.DropTable(
                name: "daily_availability_days");

            migrationBuilder.DropTable(
                name: "departments");

            // batch_stock, stock_movements and stores follow destruction_log and customer_returns.
            migrationBuilder.DropTable(
                name: "batch_stock");

            migrationBuilder.DropTable(
                name: "stock_movements");

            migrationBuilder.DropTable(
                name: "stores");

            // entity_screens goes after entity_screen_items and department_entity_screens.
            migrationBuilder.DropTable(
                name: "entity_screens");

            migrationBuilder.DropTable(
                name: "kds_tickets");

            // ModifierGroup goes after Modifier and before products.
            migrationBuilder.DropTable(
                name: "ModifierGroup");

            // order_lines goes after its modifiers and customizations and before tickets.
            migrationBuilder.DropTable(
                name: "order_lines");

            migrationBuilder.DropTable(
                name: "print_documents");

            migrationBuilder.DropTable(
                name: "print_templates");

            migrationBuilder.DropTable(
                name: "printers");

            migrationBuilder.DropTable(
                name: "purchase_invoices");

            migrationBuilder.DropTable(
                name: "purchase_orders");

            // product_recipes goes after recipe_substitute_options and before inventory_items.
            migrationBuilder.DropTable(
                name: "product_recipes");

            migrationBuilder.DropTable(
                name: "rule_definitions");

            migrationBuilder.DropTable(
                name: "stock_counts");

            migrationBuilder.DropTable(
                name: "stock_transfers");

            migrationBuilder.DropTable(
                name: "supplier_returns");

            // The state definitions and groups go after ticket_status_values and the group links.
            migrationBuilder.DropTable(
                name: "ticket_state_definitions");

            migrationBuilder.DropTable(
                name: "ticket_state_groups");

            // product_daily_availability goes after daily_availability_days and before products.
            migrationBuilder.DropTable(
                name: "product_daily_availability");

            // ticket_types goes after departments, the group links and the required entity types.
            migrationBuilder.DropTable(
                name: "ticket_types");

            // tickets goes after every child table that references it and before
            // ticket_numerators.
            migrationBuilder.DropTable(
                name: "tickets");

            // inventory_items goes after product_recipes and recipe_substitute_options.
            migrationBuilder.DropTable(
                name: "inventory_items");

            // products goes after ModifierGroup, ProductVariant, RecipeLine, product_images and
            // product_daily_availability.
            migrationBuilder.DropTable(
                name: "products");

            // ticket_numerators goes last because both tickets and departments reference it.
            migrationBuilder.DropTable(
                name: "ticket_numerators");
        }
    }
}
