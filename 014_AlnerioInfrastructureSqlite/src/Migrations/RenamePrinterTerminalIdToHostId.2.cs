/*
 * Declares for Entity Framework Core the whole relational model that a SQLite database should
 * match once this migration has run: each entity's columns and their SQLite storage types, keys,
 * defaults, indexes and relationships. BuildTargetModel works on one ModelBuilder in three passes.
 * The first sets up each entity's properties, key, indexes and table. The second adds foreign keys
 * and the TicketDetails type owned by Ticket, and the last names the collection navigations on
 * principal types, so every relationship refers to types the first pass already set up. Every
 * table carries a TenantId column, and many indexes begin with it, so reads filtered by tenant can
 * seek straight to that tenant's rows. Money and most stock quantities are 64-bit integers, while
 * a few quantities and costs are decimals stored as text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Alnerio.Infrastructure.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class RenamePrinterTerminalIdToHostId : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
            // Stores the tooling version string as a model annotation; migrations tooling reads
            // it, and no table, column or index comes from it.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.4");

            // Automation rules live in rule_definitions. ConditionsJson is a required TEXT column
            // that SQLite stores as given, without parsing or checking it as JSON, so malformed
            // content shows up only when something reads it back.
            modelBuilder.Entity("Alnerio.Domain.Automation.Aggregates.RuleDefinition", b =>
                {
                    // Guid keys are stored as TEXT. ValueGeneratedOnAdd with no database default
                    // means EF Core supplies the key on the client when the entity is added, so
                    // each INSERT already carries it; the other Guid keys below follow the same
                    // pattern.
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // IsRequired makes the column NOT NULL, so an insert with a null string fails;
                    // with no HasMaxLength, the text has no declared bound even in the model.
                    b.Property<string>("ConditionsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // EF Core's SQLite provider writes DateTime values as year-first text whose
                    // string order matches time order, which lets the date columns in the indexes
                    // below sort chronologically. The stored text does not include the value's
                    // DateTimeKind.
                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // SQLite does not enforce declared lengths, so this 50-character limit, like
                    // every HasMaxLength in this model, is only metadata in the database: a
                    // 60-character string reaches the table whole unless something rejects it
                    // before the INSERT.
                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // Booleans are stored as INTEGER 0 or 1, and the partial-index filter below
                    // that compares IsEnabled with true relies on that.
                    b.Property<bool>("IsEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSystem")
                        .HasColumnType("INTEGER");

                    // Nullable, unlike CreatedAt, so the column accepts NULL and a row can exist
                    // with no value here.
                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    // No foreign key backs TenantId anywhere in this model. Rows of different
                    // tenants share each table and are told apart only by this column, so the
                    // database does not check that a tenant row exists for the value written.
                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Rule names are unique within a tenant: a second rule named Open in one
                    // tenant fails the INSERT, while another tenant may reuse the name. SQLite
                    // compares with its default binary collation, so Open and open count as
                    // different names.
                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    // Partial index that holds only rows with IsEnabled = 1. SQLite uses it only
                    // for queries whose WHERE clause implies that condition, so a lookup by tenant
                    // and event type must also filter on IsEnabled to seek here. Matches then come
                    // back in SortOrder without a separate sort.
                    b.HasIndex("TenantId", "EventType", "SortOrder")
                        .HasFilter("\"IsEnabled\" = true");

                    // The null second argument is the schema; SQLite has no schemas, so only the
                    // table name takes effect.
                    b.ToTable("rule_definitions", (string)null);
                });

            // Actions belong to a rule through RuleId, and the relationship set up further down
            // cascades, so deleting a rule removes all of its actions in the same delete.
            modelBuilder.Entity("Alnerio.Domain.Automation.Entities.RuleAction", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ActionType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<bool>("ContinueOnError")
                        .HasColumnType("INTEGER");

                    // ExecutionMode is free text of up to 20 characters; no check constraint
                    // limits it to a fixed set of values.
                    b.Property<string>("ExecutionMode")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    // Required, so an action with no parameters still needs a non-null string in
                    // this column.
                    b.Property<string>("ParametersJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("RuleId")
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    // TenantId is copied onto the action even though its rule already has one, and
                    // nothing in the database checks that the two agree.
                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves reading one rule's actions in order and backs the RuleId foreign key.
                    // The index is not unique, so two actions of a rule may share a SortOrder, and
                    // the index then does not fix their order relative to each other.
                    b.HasIndex("RuleId", "SortOrder");

                    b.ToTable("rule_actions", (string)null);
                });

            // RuleId on log rows has no foreign key, so log rows survive deletion of their rule,
            // and RuleName and EventType are held as text on each row.
            modelBuilder.Entity("Alnerio.Domain.Automation.Entities.RuleExecutionLog", b =>
                {
                    // A long key stored as INTEGER becomes SQLite's INTEGER PRIMARY KEY, an alias
                    // of the rowid, so the database assigns the number on insert and EF Core reads
                    // it back into the entity.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Required, so a run that executed no actions still stores a non-null string.
                    b.Property<string>("ActionsResultJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // An int holds at most 2,147,483,647 milliseconds, about 24.8 days; the column
                    // itself does not rule out negative values.
                    b.Property<int>("DurationMs")
                        .HasColumnType("INTEGER");

                    // Optional, so NULL is allowed; SQLite does not enforce the 2000-character
                    // bound.
                    b.Property<string>("ErrorMessage")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ExecutedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("RuleId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RuleName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // Status is free text of up to 20 characters, and no constraint limits its
                    // values.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Ascending by tenant, then descending by ExecutedAt, so reading a tenant's
                    // newest runs walks the index from the front with no sort step; for tenant T
                    // the first entry is T's latest run.
                    b.HasIndex("TenantId", "ExecutedAt")
                        .IsDescending(false, true);

                    // Same ordering narrowed to one rule, serving a rule's run history newest
                    // first.
                    b.HasIndex("TenantId", "RuleId", "ExecutedAt")
                        .IsDescending(false, false, true);

                    b.ToTable("rule_execution_log", (string)null);
                });

            // Transitions below store FromState and ToState as text of the same 50-character size
            // as Name here, with no foreign key to this table, so the database does not keep them
            // in step when a Name changes.
            modelBuilder.Entity("Alnerio.Domain.Automation.Entities.TicketStateDefinition", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Color")
                        .IsRequired()
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    // Both display names are required, so each state needs two non-null display
                    // strings.
                    b.Property<string>("DisplayNameAr")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayNameEn")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // IsInitial and IsTerminal are plain flags; no index or constraint limits how
                    // many states of one tenant carry either flag.
                    b.Property<bool>("IsInitial")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSystem")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsTerminal")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // State names are unique per tenant, compared case-sensitively.
                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    // Serves listing a tenant's states in display order; the index is not unique,
                    // so ties in SortOrder are possible.
                    b.HasIndex("TenantId", "SortOrder");

                    b.ToTable("ticket_state_definitions", (string)null);
                });

            // Each row allows one move between two named states within a tenant.
            modelBuilder.Entity("Alnerio.Domain.Automation.Entities.TicketStateTransition", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("FromState")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // Optional text of up to 100 characters; a NULL value is accepted.
                    b.Property<string>("RequiredPermission")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ToState")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves finding all moves out of one state for a tenant.
                    b.HasIndex("TenantId", "FromState");

                    // Each from/to pair may appear once per tenant: adding Open to Closed twice in
                    // one tenant fails, while Closed to Open is a separate, allowed row.
                    b.HasIndex("TenantId", "FromState", "ToState")
                        .IsUnique();

                    b.ToTable("ticket_state_transitions", (string)null);
                });

            // Calculation types keep Basis, Method and RoundingRule as integers and Rate as a
            // 64-bit integer. Rows hold only the numbers, so any change to what an integer value
            // means changes the meaning of existing rows.
            modelBuilder.Entity("Alnerio.Domain.Catalog.Aggregates.CalculationType", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Basis")
                        .HasMaxLength(50)
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsQuickAccess")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsTax")
                        .HasColumnType("INTEGER");

                    // Nullable, so the column can hold NULL as well as any 64-bit value, including
                    // 0 and negatives.
                    b.Property<long?>("MaxDiscountPercent")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Method")
                        .HasMaxLength(50)
                        .HasColumnType("INTEGER");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // Rate is a required whole number, so it cannot hold a fraction such as 0.14
                    // directly.
                    b.Property<long>("Rate")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RoundingRule")
                        .HasMaxLength(50)
                        .HasColumnType("INTEGER");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    // Serves listing a tenant's calculation types in order; ties in SortOrder are
                    // allowed.
                    b.HasIndex("TenantId", "SortOrder");

                    b.ToTable("calculation_types", (string)null);
                });

            // ParentCategoryId is an optional Guid with no foreign key in this model, so the
            // database does not check that it names an existing category or that following it from
            // row to row ever ends.
            modelBuilder.Entity("Alnerio.Domain.Catalog.Aggregates.Category", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ParentCategoryId")
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    b.HasIndex("TenantId", "SortOrder");

                    b.ToTable("categories", (string)null);
                });

            // Products carry Price as a 64-bit integer, like the other money columns in this
            // model, so SQL sums over prices are exact integer arithmetic with no rounding.
            modelBuilder.Entity("Alnerio.Domain.Catalog.Aggregates.Product", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Barcode")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // CategoryId is optional and has no foreign key here, so deleting a category
                    // leaves products still holding its Id.
                    b.Property<System.Guid?>("CategoryId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // CreatedBy is required; its counterpart ModifiedBy below may be NULL.
                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // Currency is required on every product row, so each price is stored together
                    // with its own currency text.
                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("EtaItemCode")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // Optional link to an inventory item with no foreign key; the partial index
                    // below covers only rows where it is set.
                    b.Property<System.Guid?>("InventoryItemId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsReturnable")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ModifiedBy")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<long>("Price")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ProductType")
                        .HasMaxLength(50)
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Not unique: two products of one tenant may share a barcode, unlike inventory
                    // items, and rows with a NULL barcode are in this index too.
                    b.HasIndex("TenantId", "Barcode");

                    b.HasIndex("TenantId", "CategoryId");

                    // Partial index with an explicit name. Products without an inventory link stay
                    // out of it, so it stays small and serves only lookups that filter on a
                    // non-null InventoryItemId, such as finding the products tied to item I.
                    b.HasIndex("TenantId", "InventoryItemId")
                        .HasDatabaseName("IX_products_TenantId_InventoryItemId")
                        .HasFilter("\"InventoryItemId\" IS NOT NULL");

                    // Serves listing a tenant's active or inactive products.
                    b.HasIndex("TenantId", "IsActive");

                    b.ToTable("products", (string)null);
                });

            // Modifiers belong to a modifier group through ModifierGroupId, which has no foreign
            // key in this model, so deleting a group leaves its modifiers in place.
            modelBuilder.Entity("Alnerio.Domain.Catalog.Entities.ProductModifierEntity", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("ModifierGroupId")
                        .HasColumnType("TEXT");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    // PriceAdjustment is a signed 64-bit integer, so a modifier may lower a price
                    // as well as raise it.
                    b.Property<long>("PriceAdjustment")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves loading a group's modifiers within a tenant.
                    b.HasIndex("TenantId", "ModifierGroupId");

                    b.ToTable("product_modifiers", (string)null);
                });

            // MinSelections, MaxSelections, IsRequired and AllowMultiple are independent columns.
            // No check constraint keeps MinSelections at or below MaxSelections, so a row with 3
            // and 1 is stored as given.
            modelBuilder.Entity("Alnerio.Domain.Catalog.Entities.ProductModifierGroup", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("AllowMultiple")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsRequired")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxSelections")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MinSelections")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    // ProductId has no foreign key here, so groups are not deleted with their
                    // product.
                    b.Property<System.Guid>("ProductId")
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves loading a product's modifier groups within a tenant.
                    b.HasIndex("TenantId", "ProductId");

                    b.ToTable("product_modifier_groups", (string)null);
                });

            // Audit entries use a database-assigned INTEGER key and a required Payload text, and
            // Action is required with up to 256 characters.
            modelBuilder.Entity("Alnerio.Domain.Common.Entities.AuditLogEntry", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("Payload")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    // Timestamp uses the same sortable text format as the other dates, which keeps
                    // the (TenantId, Timestamp) index in time order.
                    b.Property<System.DateTime>("Timestamp")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("UserId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    // Serves reading a tenant's audit trail by time range; the next index serves
                    // filtering by user.
                    b.HasIndex("TenantId", "Timestamp");

                    b.HasIndex("TenantId", "UserId");

                    b.ToTable("audit_log", (string)null);
                });

            // Notifications belong to a user within a tenant; Severity is free text of up to 20
            // characters.
            modelBuilder.Entity("Alnerio.Domain.Common.Entities.Notification", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsRead")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("Severity")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("UserId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves a user's notifications in ascending CreatedAt order; a newest-first
                    // read walks the index backwards.
                    b.HasIndex("TenantId", "UserId", "CreatedAt");

                    // Serves counting or listing a user's read or unread notifications, since
                    // IsRead is the third key column.
                    b.HasIndex("TenantId", "UserId", "IsRead");

                    b.ToTable("notifications", (string)null);
                });

            // Customers map to the PascalCase table Customers, with the schema argument left out,
            // unlike the snake_case tables around it, so raw SQL must use this exact name. No max
            // lengths are set, so Name, Phone and the other text columns are unbounded even in the
            // model.
            modelBuilder.Entity("Alnerio.Domain.Customers.Aggregates.Customer", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Address")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // CurrentBalance is a stored 64-bit integer. The database does not recompute
                    // it from the transactions, so it and the transactions' BalanceAfter values
                    // stay in step only through whatever writes them.
                    b.Property<long>("CurrentBalance")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // Name and Phone are required, while Address, Notes and Tags may be NULL.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<string>("Phone")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Tags")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    // UpdatedAt is required rather than nullable like ModifiedAt elsewhere, so a
                    // new customer needs a value here from the start.
                    b.Property<System.DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Customers");
                });

            // Each transaction belongs to one customer and holds Amount and BalanceAfter as 64-bit
            // integers. A row with Amount 500 and BalanceAfter 1500 stores both numbers as
            // written; the database never derives one from the other.
            modelBuilder.Entity("Alnerio.Domain.Customers.Entities.CustomerTransaction", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("Amount")
                        .HasColumnType("INTEGER");

                    b.Property<long>("BalanceAfter")
                        .HasColumnType("INTEGER");

                    // BranchId and CreatedByUserId are required Guids with no foreign keys, while
                    // PaymentMethodId, ShiftId and TicketId may be NULL.
                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CreatedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CustomerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("PaymentMethodId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ShiftId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("TicketId")
                        .HasColumnType("TEXT");

                    // Type is stored as an integer, and the table keeps only the number.
                    b.Property<int>("Type")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // SQLite does not index foreign key columns by itself. This index is what lets
                    // the database find a customer's transactions, and the rows to cascade when a
                    // customer is deleted, without scanning the table.
                    b.HasIndex("CustomerId");

                    b.ToTable("CustomerTransactions");
                });

            // Entity instances keep their custom field values in one required JSON text column; no
            // foreign key ties EntityTypeId to entity_types.
            modelBuilder.Entity("Alnerio.Domain.Entities.Aggregates.EntityInstance", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // CurrentState is free text of up to 100 characters, and the database does not
                    // check it against the owning type's states.
                    b.Property<string>("CurrentState")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("EntityTypeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FieldValuesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    // Serves finding a tenant's instances in a given state.
                    b.HasIndex("TenantId", "CurrentState");

                    // Serves listing a tenant's instances of one type.
                    b.HasIndex("TenantId", "EntityTypeId");

                    b.ToTable("entity_instances", (string)null);
                });

            // Entity types hold their custom fields and states as JSON text. DefaultState is a
            // separate required column that the database does not check against StatesJson.
            modelBuilder.Entity("Alnerio.Domain.Entities.Aggregates.EntityType", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomFieldsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultState")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("StatesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    b.ToTable("entity_types", (string)null);
                });

            // Screens lay out entity instances on a canvas; Name is unique per tenant, and items
            // are deleted with their screen.
            modelBuilder.Entity("Alnerio.Domain.Entities.Entities.EntityScreen", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Declared as lower-case text. SQLite matches type names without regard to
                    // case, so this column gets TEXT affinity like the others; it is optional and
                    // unbounded.
                    b.Property<string>("BackgroundImageData")
                        .HasColumnType("text");

                    // When an INSERT leaves this column out, SQLite stores 600.
                    // ValueGeneratedOnAdd marks the value as one the database may supply on
                    // insert, so EF Core reads the stored value back after such an insert.
                    b.Property<int>("CanvasHeight")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(600);

                    // Same pattern with a database default of 800, so a screen inserted without
                    // either dimension is stored as 800 by 600.
                    b.Property<int>("CanvasWidth")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(800);

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("EntityTypeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("IconName")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // Required text with database default Grid, so an INSERT that leaves the
                    // column out gets Grid instead of failing the NOT NULL rule.
                    b.Property<string>("ScreenType")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Grid");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Screen names are unique per tenant, compared case-sensitively.
                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    // Serves listing a tenant's screens in order; ties in SortOrder are allowed.
                    b.HasIndex("TenantId", "SortOrder");

                    b.ToTable("entity_screens", (string)null);
                });

            // Each item places one entity instance on one screen, with a position and size stored
            // as REAL, SQLite's eight-byte floating-point type.
            modelBuilder.Entity("Alnerio.Domain.Entities.Entities.EntityScreenItem", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // SQLite stores the database default 8 when an INSERT omits the column.
                    b.Property<int>("BorderRadius")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(8);

                    b.Property<string>("DisplayText")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // EntityInstanceId has no foreign key here, so removing an instance leaves its
                    // screen items in place.
                    b.Property<System.Guid>("EntityInstanceId")
                        .HasColumnType("TEXT");

                    // Height and Width default to 10 and 12, and X and Y default to 0, so an item
                    // inserted with none of them sits at 0,0 with size 12 by 10.
                    b.Property<double>("Height")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(10.0);

                    b.Property<System.Guid>("ScreenId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<double>("Width")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(12.0);

                    b.Property<double>("X")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.0);

                    b.Property<double>("Y")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.0);

                    b.HasKey("Id");

                    b.HasIndex("ScreenId", "EntityInstanceId")
                        .IsUnique();

                    b.ToTable("entity_screen_items", (string)null);
                });

            // Branches of a tenant; CreatedBy is required and ModifiedBy optional, as on products.
            modelBuilder.Entity("Alnerio.Domain.Identity.Entities.BranchEntity", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // IsDefault is a plain flag. The (TenantId, IsDefault) index below is not
                    // unique, so the database accepts several default branches in one tenant.
                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ModifiedBy")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    // Serves finding a tenant's branch flagged as default without scanning all of
                    // its branches.
                    b.HasIndex("TenantId", "IsDefault");

                    b.ToTable("branches", (string)null);
                });

            // Roles hold their permissions in one column. User profiles point here through a
            // foreign key that becomes NULL when a role is deleted.
            modelBuilder.Entity("Alnerio.Domain.Identity.Entities.Role", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // The database default false applies when an INSERT omits the column; it
                    // matches bool's own default, so both ways give a non-system role.
                    b.Property<bool>("IsSystemRole")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // PrimitiveCollection maps a list of strings to one TEXT column that holds a
                    // JSON array. The model reaches it through the backing field _permissions and
                    // names the column permissions. A role with permissions a and b stores the
                    // single value ["a","b"], and because the column is required, a role with none
                    // stores an empty array instead of NULL.
                    b.PrimitiveCollection<string>("_permissions")
                        .IsRequired()
                        .HasColumnName("permissions")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves listing a tenant's roles.
                    b.HasIndex("TenantId");

                    // Role names are unique per tenant, compared case-sensitively.
                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    b.ToTable("roles", (string)null);
                });

            // Tenant metadata uses TenantId itself as the key, so each tenant has at most one row
            // in _tenant_metadata.
            modelBuilder.Entity("Alnerio.Domain.Identity.Entities.TenantMetadata", b =>
                {
                    b.Property<System.Guid>("TenantId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // When an INSERT omits the column, SQLite stores EGP; ValueGeneratedOnAdd
                    // makes EF Core read that stored value back.
                    b.Property<string>("BaseCurrency")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("EGP");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // Same pattern, with database default ar-EG for the language.
                    b.Property<string>("DefaultLanguage")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("ar-EG");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // The database default false applies when the column is omitted.
                    // tenant_settings below has its own RequireShiftForSales, BaseCurrency and
                    // DefaultLanguage columns, and nothing in the database keeps them in step with
                    // these.
                    b.Property<bool>("RequireShiftForSales")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.HasKey("TenantId");

                    b.ToTable("_tenant_metadata", (string)null);
                });

            // Terminals belong to a branch. BoundPrinterId is an optional Guid with no foreign
            // key, so deleting a printer leaves terminals still holding its Id.
            modelBuilder.Entity("Alnerio.Domain.Identity.Entities.Terminal", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BoundPrinterId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // The database default true applies when an INSERT omits the column. It
                    // differs from bool's own default false, so a row written by raw SQL without
                    // this column starts active.
                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<System.DateTime?>("LastSeenAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "BranchId");

                    // Terminal names are unique per tenant, not per branch: two branches of one
                    // tenant cannot both have a terminal named Front. Printer names below are
                    // unique per branch instead.
                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    b.ToTable("terminals", (string)null);
                });

            // User profiles may point at a branch and a role. Both links are optional and become
            // NULL when that branch or role is deleted. Permissions holds a further JSON list of
            // strings on the profile itself.
            modelBuilder.Entity("Alnerio.Domain.Identity.Entities.UserProfile", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("FullName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ModifiedBy")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // Required JSON array column, so a profile with no direct permissions stores
                    // an empty array.
                    b.PrimitiveCollection<string>("Permissions")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("RoleId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // BranchId and RoleId are each indexed alone so the set-null updates after a
                    // branch or role delete can find the affected profiles.
                    b.HasIndex("BranchId");

                    b.HasIndex("RoleId");

                    // Serves listing a tenant's users of one role.
                    b.HasIndex("TenantId", "RoleId");

                    b.ToTable("user_profiles", (string)null);
                });

            // Inventory items carry optimistic concurrency through row_version and a unique
            // barcode and SKU per tenant among rows that have them. Each needs a base unit, which
            // cannot be deleted while items use it.
            modelBuilder.Entity("Alnerio.Domain.Inventory.Aggregates.InventoryItem", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("AllowNegativeStock")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Barcode")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BaseUomId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("CategoryId")
                        .HasColumnType("TEXT");

                    // Required, with database default WeightedAverage when an INSERT omits the
                    // column; other values are free text of up to 50 characters.
                    b.Property<string>("CostingMethod")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("WeightedAverage");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    // Both day and month settings are nullable, so 0 and NULL are separate stored
                    // values.
                    b.Property<int?>("ExpiryReminderDays")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // SQLite stores the database default false when the column is omitted.
                    b.Property<bool>("IsControlledSubstance")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("ItemType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    // Concurrency token: EF Core adds the original row_version to the WHERE clause
                    // of each UPDATE and DELETE of this row. If two contexts load version 3 and
                    // the first saves after writing 4, the second UPDATE matches no row and
                    // SaveChanges throws DbUpdateConcurrencyException. Only insert is marked as
                    // generating a value, so nothing in this model changes the value on update,
                    // and a write that keeps it the same goes undetected.
                    b.Property<uint>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("row_version")
                        .HasDefaultValue(0u);

                    b.Property<string>("SKU")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("StorageLocation")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TrackingMode")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<int?>("WarrantyPeriodMonths")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Backs the foreign key to units_of_measurement, so deleting a unit can check
                    // for referencing items without a scan.
                    b.HasIndex("BaseUomId");

                    // Unique only among rows with a barcode: two items of one tenant cannot share
                    // barcode 123, while any number of items may have none, since rows with NULL
                    // stay out of the index.
                    b.HasIndex("TenantId", "Barcode")
                        .IsUnique()
                        .HasFilter("\"Barcode\" IS NOT NULL");

                    b.HasIndex("TenantId", "CategoryId");

                    b.HasIndex("TenantId", "IsActive");

                    // Same rule for SKU: unique per tenant where present, with any number of
                    // NULLs.
                    b.HasIndex("TenantId", "SKU")
                        .IsUnique()
                        .HasFilter("\"SKU\" IS NOT NULL");

                    b.ToTable("inventory_items", (string)null);
                });

            // Batch recalls record a lot number and totals; AffectedQuantity is a decimal, unlike
            // the 64-bit integer quantities in batch_stock.
            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.BatchRecall", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("AffectedBatchCount")
                        .HasColumnType("INTEGER");

                    // EF Core's SQLite provider stores decimal as TEXT, and SQLite does not
                    // enforce the 18,6 precision. SQLite compares TEXT as strings, so in raw SQL
                    // 10.5 sorts before 9.0.
                    b.Property<decimal>("AffectedQuantity")
                        .HasPrecision(18, 6)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("InitiatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("InitiatedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LotNumber")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("ManufacturerName")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ResolutionNotes")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ResolvedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ResolvedByUserId")
                        .HasColumnType("TEXT");

                    // Status is free text of up to 20 characters.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves finding recalls of one lot within a tenant.
                    b.HasIndex("TenantId", "LotNumber");

                    // Serves a tenant's recalls in one status, ordered by when they were
                    // initiated.
                    b.HasIndex("TenantId", "Status", "InitiatedAt");

                    b.ToTable("batch_recalls", (string)null);
                });

            // Each row is one received batch of an item at a branch. InitialQuantity and
            // RemainingQuantity are 64-bit integers, and each batch has a required link to the
            // stock movement that received it.
            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.BatchStock", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("BatchNumber")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    // CostPerUnit is a 64-bit integer, like the other money columns.
                    b.Property<long>("CostPerUnit")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ExpiryDate")
                        .HasColumnType("TEXT");

                    b.Property<long>("InitialQuantity")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("InventoryItemId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LotNumber")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("ManufacturerName")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    // Required and restricted further down, so the receiving movement cannot be
                    // deleted while this batch exists.
                    b.Property<System.Guid>("ReceivedMovementId")
                        .HasColumnType("TEXT");

                    b.Property<long>("RemainingQuantity")
                        .HasColumnType("INTEGER");

                    // Concurrency token, as on inventory_items: when two writers both read the
                    // same row_version and update RemainingQuantity, only the first save goes
                    // through, provided it wrote a new value.
                    b.Property<uint>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("row_version")
                        .HasDefaultValue(0u);

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Backs the foreign key to inventory_items.
                    b.HasIndex("InventoryItemId");

                    // Backs the foreign key to stock_movements.
                    b.HasIndex("ReceivedMovementId");

                    b.HasIndex("TenantId", "BranchId", "InventoryItemId", "BatchNumber")
                        .IsUnique()
                        .HasDatabaseName("IX_batch_stock_unique_batch");

                    // Partial index over batches with stock left, ordered by CreatedAt within
                    // tenant, branch and item, so the oldest remaining batch is the first entry. A
                    // batch whose RemainingQuantity is updated to 0 drops out, and a query must
                    // include RemainingQuantity > 0 for SQLite to use the index.
                    b.HasIndex("TenantId", "BranchId", "InventoryItemId", "CreatedAt")
                        .HasDatabaseName("IX_batch_stock_fifo")
                        .HasFilter("\"RemainingQuantity\" > 0");

                    // Same filter, ordered by ExpiryDate. SQLite sorts NULL before any value in
                    // ascending order, so batches with no expiry date come first when the index is
                    // read from the front.
                    b.HasIndex("TenantId", "BranchId", "InventoryItemId", "ExpiryDate")
                        .HasDatabaseName("IX_batch_stock_fefo")
                        .HasFilter("\"RemainingQuantity\" > 0");

                    b.ToTable("batch_stock", (string)null);
                });

            // One stock row per item at a branch, with level settings; deleting the inventory item
            // deletes its branch rows.
            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.BranchStock", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<long>("CostPrice")
                        .HasColumnType("INTEGER");

                    // CurrentStock is a signed 64-bit integer, so the column itself accepts
                    // negative values.
                    b.Property<long>("CurrentStock")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("InventoryItemId")
                        .HasColumnType("TEXT");

                    // MinStockLevel, MaxStockLevel and ReorderPoint are separate columns, and no
                    // check constraint orders them, so min 10 with max 5 is stored as given.
                    b.Property<long>("MaxStockLevel")
                        .HasColumnType("INTEGER");

                    b.Property<long>("MinStockLevel")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ReorderPoint")
                        .HasColumnType("INTEGER");

                    // Concurrency token guarding the whole row, with the same rule as
                    // inventory_items.
                    b.Property<uint>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("row_version")
                        .HasDefaultValue(0u);

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Backs the cascading foreign key from inventory_items.
                    b.HasIndex("InventoryItemId");

                    b.HasIndex("TenantId", "BranchId", "InventoryItemId")
                        .IsUnique();

                    b.ToTable("branch_stock", (string)null);
                });

            // Destruction records point at a batch, a movement and, optionally, a recall by Guid,
            // with no foreign keys, so deleting any of those leaves these rows in place.
            // QuantityDestroyed is a decimal stored as text.
            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.DestructionLog", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("BatchNumber")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BatchRecallId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BatchStockId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DestroyedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("DestroyedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<string>("DestructionMethod")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("InventoryItemId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("QuantityDestroyed")
                        .HasPrecision(18, 6)
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("StockMovementId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<string>("WitnessName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // Both witness columns are optional, so a witness may be given as a user Id, a
                    // name, both or neither.
                    b.Property<System.Guid?>("WitnessUserId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves listing destructions tied to one recall; rows with a NULL
                    // BatchRecallId are in the index too.
                    b.HasIndex("TenantId", "BatchRecallId");

                    // Serves a tenant's destructions by date.
                    b.HasIndex("TenantId", "DestroyedAt");

                    b.HasIndex("TenantId", "InventoryItemId");

                    b.ToTable("destruction_log", (string)null);
                });

            // Recipe rows link a product to an inventory item in a unit, with an integer Quantity.
            // Deleting the product deletes its recipe rows, while an item or unit in use cannot be
            // deleted.
            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.ProductRecipe", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("InventoryItemId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ProductId")
                        .HasColumnType("TEXT");

                    b.Property<long>("Quantity")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("UomId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("InventoryItemId");

                    b.HasIndex("ProductId");

                    b.HasIndex("UomId");

                    b.HasIndex("TenantId", "ProductId", "InventoryItemId")
                        .IsUnique();

                    b.ToTable("product_recipes", (string)null);
                });

            // Rma requests tie a serial number to an inventory item. SerialNumber is copied as
            // text beside SerialNumberRecordId, and neither that Id nor CustomerReturnId has a
            // foreign key.
            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.RmaRequest", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ApprovedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("CompletedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CreatedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("CustomerReturnId")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefectDescription")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("InventoryItemId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RepairNotes")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Resolution")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // RmaNumber is required, up to 50 characters, and unique per tenant through
                    // the index below.
                    b.Property<string>("RmaNumber")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("SerialNumber")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("SerialNumberRecordId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "InventoryItemId");

                    b.HasIndex("TenantId", "RmaNumber")
                        .IsUnique();

                    b.HasIndex("TenantId", "SerialNumberRecordId");

                    // Serves a tenant's requests in one status by creation time.
                    b.HasIndex("TenantId", "Status", "CreatedAt");

                    b.ToTable("rma_requests", (string)null);
                });

            // Serial number records track single units of an item at a branch; the receiving
            // movement is required, and the issuing movement is optional.
            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.SerialNumberRecord", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("InventoryItemId")
                        .HasColumnType("TEXT");

                    // Optional; the partial index below leaves out rows where it is not set.
                    b.Property<System.Guid?>("IssuedMovementId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ReceivedMovementId")
                        .HasColumnType("TEXT");

                    b.Property<uint>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("row_version")
                        .HasDefaultValue(0u);

                    b.Property<string>("SerialNumber")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("WarrantyExpiryDate")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("InventoryItemId");

                    // Partial index with an explicit name; only rows with an IssuedMovementId are
                    // in it, serving lookup from a movement back to its serial numbers.
                    b.HasIndex("IssuedMovementId")
                        .HasDatabaseName("IX_serial_numbers_issued_movement")
                        .HasFilter("\"IssuedMovementId\" IS NOT NULL");

                    // Serves lookup from the receiving movement and backs its restricted foreign
                    // key.
                    b.HasIndex("ReceivedMovementId")
                        .HasDatabaseName("IX_serial_numbers_received_movement");

                    b.HasIndex("TenantId", "SerialNumber")
                        .IsUnique()
                        .HasDatabaseName("IX_serial_numbers_unique_serial");

                    // Partial index over rows whose Status is exactly Available, case included,
                    // ordered by CreatedAt within tenant, item and branch, so the oldest available
                    // unit comes first. A row leaves the index when its Status is updated to any
                    // other text.
                    b.HasIndex("TenantId", "InventoryItemId", "BranchId", "CreatedAt")
                        .HasDatabaseName("IX_serial_numbers_available_fifo")
                        .HasFilter("\"Status\" = 'Available'");

                    b.ToTable("serial_numbers", (string)null);
                });

            // Stock movements record each quantity change, with optional batch data. The indexes
            // serve reads by branch, item, type, time, batch, expiry and reference.
            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.StockMovement", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("BatchNumber")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // Optional link to a batch; deleting that batch sets the link to NULL instead
                    // of deleting the movement.
                    b.Property<System.Guid?>("BatchStockId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<long>("CostPerUnit")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CreatedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ExpiryDate")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("InventoryItemId")
                        .HasColumnType("TEXT");

                    // Quantity and QuantityInBaseUnit are both stored as 64-bit integers, and the
                    // database does not derive one from the other.
                    b.Property<long>("Quantity")
                        .HasColumnType("INTEGER");

                    b.Property<long>("QuantityInBaseUnit")
                        .HasColumnType("INTEGER");

                    // Reason is unbounded free text and ReasonCode is up to 50 characters; both
                    // are optional.
                    b.Property<string>("Reason")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReasonCode")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // ReferenceId and ReferenceType together name a related record by type text
                    // and Id, with no foreign key. The (TenantId, ReferenceType, ReferenceId)
                    // index below serves finding every movement for one such record.
                    b.Property<System.Guid?>("ReferenceId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReferenceType")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    // Type is required free text of up to 50 characters.
                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("UomId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Partial index backing the optional batch foreign key; rows without a batch
                    // stay out.
                    b.HasIndex("BatchStockId")
                        .HasDatabaseName("IX_stock_movements_BatchStockId")
                        .HasFilter("\"BatchStockId\" IS NOT NULL");

                    b.HasIndex("InventoryItemId");

                    b.HasIndex("UomId");

                    // Partial index for finding movements by batch number within a tenant, leaving
                    // out rows with no batch number.
                    b.HasIndex("TenantId", "BatchNumber")
                        .HasDatabaseName("IX_stock_movements_batch")
                        .HasFilter("\"BatchNumber\" IS NOT NULL");

                    // Tenant, branch, then newest CreatedAt first, so a branch's latest movements
                    // read from the front of the index.
                    b.HasIndex("TenantId", "BranchId", "CreatedAt")
                        .IsDescending(false, false, true);

                    // Partial index over movements with an expiry date, ordered by date within
                    // tenant and branch.
                    b.HasIndex("TenantId", "BranchId", "ExpiryDate")
                        .HasDatabaseName("IX_stock_movements_expiry")
                        .HasFilter("\"ExpiryDate\" IS NOT NULL");

                    // Serves totaling or listing the movements of one item at one branch.
                    b.HasIndex("TenantId", "BranchId", "InventoryItemId")
                        .HasDatabaseName("IX_stock_movements_reconciliation");

                    // Tenant, item, then newest first: an item's movement history across branches.
                    b.HasIndex("TenantId", "InventoryItemId", "CreatedAt")
                        .IsDescending(false, false, true);

                    b.HasIndex("TenantId", "ReferenceType", "ReferenceId");

                    // Tenant, branch, type, then newest first: recent movements of one type at a
                    // branch.
                    b.HasIndex("TenantId", "BranchId", "Type", "CreatedAt")
                        .IsDescending(false, false, false, true);

                    // Adds Type to the item-at-branch columns, serving reads of one item at one
                    // branch filtered by movement type.
                    b.HasIndex("TenantId", "InventoryItemId", "BranchId", "Type")
                        .HasDatabaseName("IX_stock_movements_item_branch_type");

                    b.ToTable("stock_movements", (string)null);
                });

            // Units are grouped by GroupName. ConversionFactor is a 64-bit integer, so a factor of
            // 12 fits, but a fraction such as 0.5 does not.
            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.UnitOfMeasurement", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("ConversionFactor")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("GroupName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // IsBaseUnit is a plain flag, and no constraint limits a group to one base
                    // unit.
                    b.Property<bool>("IsBaseUnit")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // A unit name is unique within its group per tenant: Box cannot repeat in
                    // group Count, but Box may exist in another group.
                    b.HasIndex("TenantId", "GroupName", "Name")
                        .IsUnique();

                    b.ToTable("units_of_measurement", (string)null);
                });

            // Kds order lines belong to a Kds ticket and are deleted with it; ProductNameAr is
            // required, while ProductNameEn may be NULL.
            modelBuilder.Entity("Alnerio.Domain.KDS.Entities.KdsOrderLine", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsVoided")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("KdsTicketId")
                        .HasColumnType("TEXT");

                    // Required, with database default [], so a line inserted without this column
                    // holds an empty JSON array instead of NULL.
                    b.Property<string>("ModifiersJson")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("[]");

                    b.Property<string>("Notes")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    // Optional link to a POS order line with no foreign key; the partial index
                    // below leaves NULL rows out.
                    b.Property<System.Guid?>("OrderLineId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProductNameAr")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProductNameEn")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<long>("Quantity")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Backs the cascading foreign key from kds_tickets.
                    b.HasIndex("KdsTicketId");

                    b.HasIndex("OrderLineId")
                        .HasFilter("\"OrderLineId\" IS NOT NULL");

                    b.ToTable("kds_order_lines", (string)null);
                });

            // Stations belong to a branch and keep their alert, display and timing settings as
            // JSON text, each with a database default.
            modelBuilder.Entity("Alnerio.Domain.KDS.Entities.KdsStation", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Default JSON with sound enabled, used when an INSERT omits the column.
                    b.Property<string>("AlertConfig")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("{\"soundEnabled\":true}");

                    // Nullable, so NULL and 0 are different stored values.
                    b.Property<int?>("AutoBumpMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // SQLite stores the default {} when the column is omitted.
                    b.Property<string>("DisplayConfig")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("{}");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // IsDefault is a plain flag, and nothing limits a branch to one default
                    // station.
                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    // When the column is omitted, the default JSON sets warning at 5 and critical
                    // at 10 minutes; SQLite does not check the JSON's shape.
                    b.Property<string>("TimingThresholds")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("{\"warningMinutes\":5,\"criticalMinutes\":10}");

                    b.HasKey("Id");

                    // Partial index over active stations only, ordered by SortOrder within a
                    // branch. A station updated to inactive leaves the index, and queries must
                    // filter on IsActive = true to use it.
                    b.HasIndex("BranchId", "SortOrder")
                        .HasFilter("\"IsActive\" = true");

                    b.ToTable("kds_stations", (string)null);
                });

            // Routing rows send a category or a product to a station. Both columns are optional,
            // and nothing in the database requires exactly one of them to be set.
            modelBuilder.Entity("Alnerio.Domain.KDS.Entities.KdsStationRouting", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("CategoryId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ProductId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("StationId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique only where CategoryId is set: station S may list category C once, and
                    // rows that route by product, with a NULL CategoryId, never collide here.
                    b.HasIndex("StationId", "CategoryId")
                        .IsUnique()
                        .HasFilter("\"CategoryId\" IS NOT NULL");

                    // Same rule for products; a row with both Ids set is checked by both indexes.
                    b.HasIndex("StationId", "ProductId")
                        .IsUnique()
                        .HasFilter("\"ProductId\" IS NOT NULL");

                    b.ToTable("kds_station_routing", (string)null);
                });

            // Kds tickets copy user and entity names as text and hold a State value that the
            // partial indexes below match against fixed strings; each POS ticket appears at most
            // once per station.
            modelBuilder.Entity("Alnerio.Domain.KDS.Entities.KdsTicket", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BumpedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // CreatedByUserName is required, copied text.
                    b.Property<string>("CreatedByUserName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("EntityId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityTypeName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    // Priority is free text of up to 50 characters.
                    b.Property<string>("Priority")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ReadyAt")
                        .HasColumnType("TEXT");

                    // Concurrency token, with the same rule as inventory_items.
                    b.Property<uint>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("row_version")
                        .HasDefaultValue(0u);

                    b.Property<System.DateTime?>("ServedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("StartedAt")
                        .HasColumnType("TEXT");

                    // State is required free text. The partial indexes below compare it to exact
                    // strings, so a value that differs only in case falls outside both.
                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("StationId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TicketId")
                        .HasColumnType("TEXT");

                    b.Property<int>("TicketNumber")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("VoidedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Partial index over tickets in Served or Voided, ordered by CreatedAt; a
                    // ticket updated from Ready to Served moves from the next index into this one.
                    b.HasIndex("CreatedAt")
                        .HasFilter("\"State\" IN ('Served', 'Voided')");

                    // Partial index over tickets in New, Preparing or Ready, by station and
                    // creation time; a query's WHERE clause must imply this state filter for
                    // SQLite to use the index.
                    b.HasIndex("StationId", "CreatedAt")
                        .HasFilter("\"State\" IN ('New', 'Preparing', 'Ready')");

                    // A POS ticket reaches a given station once: a second Kds ticket for ticket T
                    // at station S fails.
                    b.HasIndex("TicketId", "StationId")
                        .IsUnique();

                    b.ToTable("kds_tickets", (string)null);
                });

            // POS tickets hold their totals as 64-bit integers and a row_version concurrency
            // token. The columns of the owned TicketDetails type, set up further down, live in the
            // same tickets table.
            modelBuilder.Entity("Alnerio.Domain.POS.Aggregates.Ticket", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    // ClosedAt is nullable; the (TenantId, ClosedAt) index below includes NULL
                    // rows, which SQLite sorts first.
                    b.Property<System.DateTime?>("ClosedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CreatedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    // CustomerId has no foreign key, and CustomerName is stored beside it as text.
                    b.Property<System.Guid?>("CustomerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CustomerName")
                        .HasColumnType("TEXT");

                    // GrandTotal, RemainingBalance, Subtotal, TotalDiscount, TotalPaid and
                    // TotalTax are all stored columns, and no check constraint relates them, so
                    // the database keeps whatever figures are written.
                    b.Property<long>("GrandTotal")
                        .HasColumnType("INTEGER");

                    b.Property<long>("RemainingBalance")
                        .HasColumnType("INTEGER");

                    // Concurrency token with the same rule as inventory_items: when a ticket is
                    // updated from two places at once, only the first save goes through, provided
                    // that save writes a new value.
                    b.Property<uint>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("row_version")
                        .HasDefaultValue(0u);

                    b.Property<System.DateTime?>("SentToKitchenAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ShiftId")
                        .HasColumnType("TEXT");

                    // State is required free text of up to 50 characters and is the last key
                    // column of the (TenantId, BranchId, State) index below.
                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<long>("Subtotal")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    // TicketNumber is an int, unique per tenant through the index below.
                    b.Property<int>("TicketNumber")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TicketTypeId")
                        .HasColumnType("TEXT");

                    b.Property<long>("TotalDiscount")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TotalPaid")
                        .HasColumnType("INTEGER");

                    b.Property<long>("TotalTax")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "ClosedAt");

                    b.HasIndex("TenantId", "CreatedAt");

                    b.HasIndex("TenantId", "CreatedByUserId");

                    // Partial index over tickets with a shift, serving a shift's tickets within a
                    // tenant.
                    b.HasIndex("TenantId", "ShiftId")
                        .HasFilter("\"ShiftId\" IS NOT NULL");

                    // Ticket numbers are unique per tenant, not per branch: number 42 used at one
                    // branch cannot be reused at another branch of the same tenant.
                    b.HasIndex("TenantId", "TicketNumber")
                        .IsUnique();

                    b.HasIndex("TenantId", "TicketTypeId");

                    // Serves finding a branch's tickets in one state.
                    b.HasIndex("TenantId", "BranchId", "State");

                    b.ToTable("tickets", (string)null);
                });

            // Order lines copy product names and prices onto the line, and nothing in the database
            // carries later product changes into them. Deleting the ticket deletes its lines.
            modelBuilder.Entity("Alnerio.Domain.POS.Entities.OrderLine", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Batch number, batch expiry and serial number are optional values recorded on
                    // the line itself, with no links to the batch or serial tables.
                    b.Property<System.DateTime?>("BatchExpiryDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("BatchNumber")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    // UnitPrice, ModifierTotal and TotalPrice are stored separately as 64-bit
                    // integers, and the database does not compute TotalPrice from the others;
                    // UnitCost may be NULL.
                    b.Property<long>("ModifierTotal")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Notes")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ProductId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProductNameAr")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProductNameEn")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<long>("Quantity")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("SentAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("SerialNumber")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TicketId")
                        .HasColumnType("TEXT");

                    b.Property<long>("TotalPrice")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("UnitCost")
                        .HasColumnType("INTEGER");

                    b.Property<long>("UnitPrice")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // ProductId has no foreign key but is indexed for reads by product.
                    b.HasIndex("ProductId");

                    b.HasIndex("TenantId");

                    b.HasIndex("TicketId");

                    // Serves reading a ticket's lines for one product in one state.
                    b.HasIndex("TicketId", "ProductId", "State");

                    b.ToTable("order_lines", (string)null);
                });

            // Modifiers chosen on a line, with names and PriceAdjustment copied; they are deleted
            // with their order line, so deleting a ticket removes its lines and, through them,
            // their modifiers.
            modelBuilder.Entity("Alnerio.Domain.POS.Entities.OrderLineModifier", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // ModifierId has no foreign key to product_modifiers, so deleting that
                    // modifier leaves these rows.
                    b.Property<System.Guid>("ModifierId")
                        .HasColumnType("TEXT");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OrderLineId")
                        .HasColumnType("TEXT");

                    b.Property<long>("PriceAdjustment")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Backs the cascading foreign key from order_lines.
                    b.HasIndex("OrderLineId");

                    b.HasIndex("TenantId");

                    b.ToTable("order_line_modifiers", (string)null);
                });

            // Payments belong to a ticket and are deleted with it. PaymentMethodId is text of up
            // to 100 characters with no foreign key, and the method's name is copied beside it.
            modelBuilder.Entity("Alnerio.Domain.POS.Entities.Payment", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("Amount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    // Optional key that the partial unique index below combines with TicketId to
                    // reject repeated payments.
                    b.Property<string>("IdempotencyKey")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("PaidAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("PaymentMethodId")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("PaymentMethodName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("PaymentType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TicketId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    b.HasIndex("TicketId");

                    // Unique only among rows with a key: a second payment on ticket T with key K
                    // fails, the same K on another ticket is allowed, and payments with a NULL key
                    // are never checked.
                    b.HasIndex("TicketId", "IdempotencyKey")
                        .IsUnique()
                        .HasDatabaseName("IX_payments_ticket_idempotency")
                        .HasFilter("\"IdempotencyKey\" IS NOT NULL");

                    // Serves reading a ticket's payments of one type.
                    b.HasIndex("TicketId", "PaymentType");

                    b.ToTable("payments", (string)null);
                });

            // Ticket calculations copy a name, the IsTax flag and an Amount onto each ticket.
            // CalculationTypeId has no foreign key, so nothing in the database carries later
            // changes of that type into these rows.
            modelBuilder.Entity("Alnerio.Domain.POS.Entities.TicketCalculation", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("Amount")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("CalculationTypeId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsTax")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TicketId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    // Backs the cascading foreign key from tickets.
                    b.HasIndex("TicketId");

                    b.ToTable("ticket_calculations", (string)null);
                });

            // Links a ticket to an entity by Id, with the entity's name and type name copied as
            // required text; EntityId has no foreign key.
            modelBuilder.Entity("Alnerio.Domain.POS.Entities.TicketEntityLink", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("EntityId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("EntityTypeName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TicketId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    // Backs the cascading foreign key from tickets.
                    b.HasIndex("TicketId");

                    b.ToTable("ticket_entity_links", (string)null);
                });

            // Tags are name and value pairs on a ticket, deleted with it. There is no unique
            // index, so the same Name may appear twice on one ticket.
            modelBuilder.Entity("Alnerio.Domain.POS.Entities.TicketTag", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TicketId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    b.HasIndex("TicketId");

                    b.ToTable("ticket_tags", (string)null);
                });

            // Print jobs queue data for a printer with a status, priority and retry count. A
            // printer cannot be deleted while jobs reference it, and deleting a template sets
            // TemplateId to NULL on its jobs.
            modelBuilder.Entity("Alnerio.Domain.Printing.Entities.PrintJob", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CreatedByUserId")
                        .HasColumnType("TEXT");

                    // DataJson is required, unbounded text.
                    b.Property<string>("DataJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorMessage")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("PrinterId")
                        .HasColumnType("TEXT");

                    // Priority and RetryCount are ints, and the database sets no range for either.
                    b.Property<int>("Priority")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("SentAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("TemplateId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    // TerminalId here is optional text of up to 200 characters rather than a Guid,
                    // and no foreign key ties it to terminals.
                    b.Property<string>("TerminalId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("TicketId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Backs the restricted foreign key to printers.
                    b.HasIndex("PrinterId");

                    // Backs the set-null foreign key to print_templates.
                    b.HasIndex("TemplateId");

                    b.HasIndex("TenantId", "TicketId");

                    // Partial index over jobs whose Status is exactly Queued or Sent, ordered by
                    // CreatedAt within tenant, branch, printer and status. A job updated to any
                    // other status leaves the index, which keeps it small.
                    b.HasIndex("TenantId", "BranchId", "PrinterId", "Status", "CreatedAt")
                        .HasFilter("\"Status\" IN ('Queued', 'Sent')");

                    b.ToTable("print_jobs", (string)null);
                });

            // Print templates are named uniquely per tenant. Content is required text declared in
            // lower case, which SQLite treats as TEXT like the other columns.
            modelBuilder.Entity("Alnerio.Domain.Printing.Entities.PrintTemplate", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    // IsDefault is a plain flag; the (TenantId, TemplateType) index is not unique,
                    // so several templates of one type may be marked default.
                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // SQLite stores the database default 80 when an INSERT omits the column;
                    // printers below use the same default.
                    b.Property<int>("PaperWidth")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(80);

                    b.Property<string>("TemplateType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "Name")
                        .IsUnique();

                    // Serves listing a tenant's templates of one type.
                    b.HasIndex("TenantId", "TemplateType");

                    b.ToTable("print_templates", (string)null);
                });

            // Printers belong to a branch: ConnectionKind is an integer, ConnectionTarget and
            // HostId are text, and ScopedToServer is a flag.
            modelBuilder.Entity("Alnerio.Domain.Printing.Entities.Printer", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    // SQLite stores the database default 0 when an INSERT omits the column; the
                    // table keeps only the number.
                    b.Property<int>("ConnectionKind")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // Required with a database default, so an INSERT that omits the column still
                    // satisfies NOT NULL.
                    b.Property<string>("ConnectionTarget")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayNameAr")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("DisplayNameEn")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasCashDrawer")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("HasCutter")
                        .HasColumnType("INTEGER");

                    // HostId is optional text of up to 200 characters with no foreign key or
                    // index, so a filter on it alone cannot seek; combined with TenantId and
                    // BranchId, a query can narrow through the (TenantId, BranchId) index first.
                    b.Property<string>("HostId")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsDefault")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // SQLite stores the database default 80 when the column is omitted, the same
                    // as print_templates.
                    b.Property<int>("PaperWidth")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(80);

                    b.Property<string>("PrinterType")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // SQLite stores the database default false when the column is omitted; it
                    // matches bool's own default.
                    b.Property<bool>("ScopedToServer")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "BranchId");

                    // Printer names are unique per branch: Kitchen may exist once at branch X and
                    // again at branch Y of the same tenant.
                    b.HasIndex("TenantId", "BranchId", "Name")
                        .IsUnique();

                    b.ToTable("printers", (string)null);
                });

            // Routing rows send a category to a printer, with PrintFormat stored as an integer.
            // CategoryId and PrinterId have no foreign keys here, so deleting a printer leaves its
            // routes.
            modelBuilder.Entity("Alnerio.Domain.Printing.Entities.PrinterRouting", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CategoryId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("PrintFormat")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("PrinterId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves finding every printer a category routes to, since a category may
                    // route to several printers.
                    b.HasIndex("TenantId", "CategoryId");

                    // Each printer lists a category once: routing C to P twice fails, while C to P
                    // and C to Q are both allowed.
                    b.HasIndex("TenantId", "PrinterId", "CategoryId")
                        .IsUnique();

                    b.ToTable("printer_routings", (string)null);
                });

            // Purchase orders own their lines, which are deleted with them; SupplierId has no
            // foreign key.
            modelBuilder.Entity("Alnerio.Domain.Procurement.Aggregates.PurchaseOrder", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CreatedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ExpectedDeliveryDate")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("OrderDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("PoNumber")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("SupplierId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // PoNumber values are unique per tenant, compared case-sensitively.
                    b.HasIndex("TenantId", "PoNumber")
                        .IsUnique();

                    b.HasIndex("TenantId", "SupplierId");

                    // Serves a tenant's orders in one status by creation time.
                    b.HasIndex("TenantId", "Status", "CreatedAt");

                    b.ToTable("purchase_orders", (string)null);
                });

            // Stock counts are numbered uniquely per tenant and own their lines, which are deleted
            // with them; the approval columns are nullable.
            modelBuilder.Entity("Alnerio.Domain.Procurement.Aggregates.StockCount", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ApprovedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ApprovedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CountNumber")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // CountType and Status are required free text of up to 20 characters.
                    b.Property<string>("CountType")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CountedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("SubmittedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "BranchId");

                    // Count numbers are unique per tenant: a second count numbered C1 in one
                    // tenant fails.
                    b.HasIndex("TenantId", "CountNumber")
                        .IsUnique();

                    b.HasIndex("TenantId", "Status", "CreatedAt");

                    b.ToTable("stock_counts", (string)null);
                });

            // Customer returns point at a ticket, an order line and an item through required Guids
            // with no foreign keys. QuantityReturned and RefundAmount are decimals stored as text,
            // unlike the integer money columns on tickets.
            modelBuilder.Entity("Alnerio.Domain.Procurement.Entities.CustomerReturn", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CreatedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("InventoryItemId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsRestockable")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Notes")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OrderLineId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalBatchNumber")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalSerialNumber")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ProcessedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ProcessedByUserId")
                        .HasColumnType("TEXT");

                    // A decimal with no precision metadata, stored as TEXT, so comparisons on it
                    // in raw SQL are string comparisons.
                    b.Property<decimal>("QuantityReturned")
                        .HasColumnType("TEXT");

                    b.Property<string>("ReasonCode")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // Nullable decimal, so a return without a refund amount stores NULL.
                    b.Property<decimal?>("RefundAmount")
                        .HasColumnType("TEXT");

                    b.Property<string>("RefundMethod")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // Optional links to an Rma request and a stock movement, with no foreign keys.
                    b.Property<System.Guid?>("RmaRequestId")
                        .HasColumnType("TEXT");

                    // Status is required and allows up to 30 characters, wider than the 20 used on
                    // several other status columns.
                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(30)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("StockMovementId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TicketId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "BranchId");

                    b.HasIndex("TenantId", "TicketId");

                    // Serves a tenant's returns in one status by creation time.
                    b.HasIndex("TenantId", "Status", "CreatedAt");

                    b.ToTable("customer_returns", (string)null);
                });

            // Purchase order lines hold ordered and received quantities and UnitCost as decimals
            // stored as text, and they are deleted with their order.
            modelBuilder.Entity("Alnerio.Domain.Procurement.Entities.PurchaseOrderLine", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("InventoryItemId")
                        .HasColumnType("TEXT");

                    b.Property<int>("LineNumber")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("PurchaseOrderId")
                        .HasColumnType("TEXT");

                    // QuantityOrdered and QuantityReceived are separate columns; no constraint
                    // keeps the received quantity at or below the ordered one.
                    b.Property<decimal>("QuantityOrdered")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("QuantityReceived")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("UnitCost")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("UomId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves reading an order's lines by LineNumber; the index is not unique, so
                    // two lines of one order may share a number.
                    b.HasIndex("PurchaseOrderId", "LineNumber");

                    b.ToTable("purchase_order_lines", (string)null);
                });

            // Stock count lines store SystemQuantity, PhysicalQuantity and VarianceQuantity as
            // decimal text. All three are written, and the database derives none of them from the
            // others.
            modelBuilder.Entity("Alnerio.Domain.Procurement.Entities.StockCountLine", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("InventoryItemId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Notes")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PhysicalQuantity")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("StockCountId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("SystemQuantity")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("VarianceQuantity")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Backs the cascading foreign key from stock_counts.
                    b.HasIndex("StockCountId");

                    b.ToTable("stock_count_lines", (string)null);
                });

            modelBuilder.Entity("Alnerio.Domain.Procurement.Entities.Supplier", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Address")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("ContactPerson")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Email")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("ModifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("PaymentTerms")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("Phone")
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Serves listing a tenant's active or inactive suppliers.
                    b.HasIndex("TenantId", "IsActive");

                    // Uniqueness rests on NameAr alone: two suppliers of one tenant cannot share a
                    // NameAr, while NameEn may repeat.
                    b.HasIndex("TenantId", "NameAr")
                        .IsUnique();

                    b.ToTable("suppliers", (string)null);
                });

            // Feature flags are named per tenant; a second row with the same FeatureName in one
            // tenant fails the unique index below.
            modelBuilder.Entity("Alnerio.Domain.Settings.Entities.FeatureFlag", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("FeatureName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    b.HasIndex("TenantId", "FeatureName")
                        .IsUnique();

                    b.ToTable("feature_flags", (string)null);
                });

            // Payment methods of a tenant, in display order; IsOnAccount is a plain flag.
            modelBuilder.Entity("Alnerio.Domain.Settings.Entities.PaymentMethod", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsOnAccount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    b.HasIndex("TenantId", "SortOrder");

                    b.ToTable("payment_methods", (string)null);
                });

            // Tenant settings keep business and receipt details as mostly optional text columns;
            // BusinessName, BaseCurrency and DefaultLanguage are required.
            modelBuilder.Entity("Alnerio.Domain.Settings.Entities.TenantSettings", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Address")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("AddressAr")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("BaseCurrency")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<string>("BusinessName")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("BusinessNameAr")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("BusinessType")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultLanguage")
                        .IsRequired()
                        .HasMaxLength(10)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsSetupComplete")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LogoUrl")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("Phone")
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReceiptFooter")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReceiptFooterAr")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<bool>("RequireShiftForSales")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TaxId")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique on TenantId, so each tenant has at most one settings row; a second
                    // insert for the same tenant fails.
                    b.HasIndex("TenantId")
                        .IsUnique();

                    b.ToTable("tenant_settings", (string)null);
                });

            // Ticket types carry a Code that is unique per tenant without regard to case, display
            // settings, and database defaults for IsActive and IsDefault.
            modelBuilder.Entity("Alnerio.Domain.Settings.Entities.TicketType", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // NOCASE collation makes comparisons on Code ignore ASCII letter case, and the
                    // unique index uses the column's collation, so DINE and dine collide within a
                    // tenant. NOCASE folds only ASCII letters, so other letters still compare
                    // exactly.
                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .UseCollation("NOCASE");

                    b.Property<string>("Color")
                        .IsRequired()
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    // DefaultPrintTemplateId has no foreign key, so deleting a template leaves
                    // ticket types still holding its Id.
                    b.Property<System.Guid?>("DefaultPrintTemplateId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Icon")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    // SQLite stores the database default true when an INSERT omits the column.
                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<bool>("IsDefault")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("NameAr")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameEn")
                        .IsRequired()
                        .HasMaxLength(60)
                        .HasColumnType("TEXT");

                    b.Property<bool>("RequiresAddress")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("RequiresCustomer")
                        .HasColumnType("INTEGER");

                    // ScheduledAtMode is an integer, and the table keeps only the number.
                    b.Property<int>("ScheduledAtMode")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SortOrder")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TenantId");

                    // Unique per tenant under the NOCASE collation, with an explicit lower-case
                    // index name.
                    b.HasIndex("TenantId", "Code")
                        .IsUnique()
                        .HasDatabaseName("ix_ticket_types_tenant_code");

                    b.HasIndex("TenantId", "SortOrder");

                    b.ToTable("ticket_types", (string)null);
                });

            // Shifts belong to a user at a branch and, optionally, a terminal. OpeningBalance and
            // ExpectedCash are required 64-bit integers, ActualCash and Variance are nullable, and
            // cash movements are deleted with their shift.
            modelBuilder.Entity("Alnerio.Domain.Shifts.Aggregates.Shift", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long?>("ActualCash")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("BranchId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ClosedAt")
                        .HasColumnType("TEXT");

                    b.Property<long>("ExpectedCash")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Notes")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("OpenedAt")
                        .HasColumnType("TEXT");

                    b.Property<long>("OpeningBalance")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    // TerminalId is an optional Guid with no foreign key to terminals.
                    b.Property<System.Guid?>("TerminalId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("UserId")
                        .HasColumnType("TEXT");

                    // Variance is a stored value, not one the database computes: a row may hold
                    // ExpectedCash 1000 and ActualCash 950 with whatever Variance was written
                    // beside them.
                    b.Property<long?>("Variance")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TenantId", "OpenedAt");

                    // Serves finding a branch's shifts in a given status.
                    b.HasIndex("TenantId", "BranchId", "Status");

                    // Serves finding a user's shifts in a given status within a tenant; the index
                    // is not unique, so the database allows several shifts of one user in the same
                    // status.
                    b.HasIndex("TenantId", "UserId", "Status");

                    b.ToTable("shifts", (string)null);
                });

            // Cash movements belong to a shift and are deleted with it; Amount is a 64-bit
            // integer, and Type is free text of up to 20 characters.
            modelBuilder.Entity("Alnerio.Domain.Shifts.Entities.CashMovement", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<long>("Amount")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CreatedByUserId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ShiftId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TenantId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("TerminalId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Backs the cascading foreign key from shifts.
                    b.HasIndex("ShiftId");

                    b.HasIndex("TenantId", "ShiftId");

                    // Serves reading a terminal's cash movements within a tenant; rows with a NULL
                    // TerminalId are included.
                    b.HasIndex("TenantId", "TerminalId");

                    b.ToTable("cash_movements", (string)null);
                });

            // Relationship pass: calling Entity with a name already used configures the same
            // entity type again instead of adding one, so these blocks only add foreign keys
            // between the types declared above.
            modelBuilder.Entity("Alnerio.Domain.Automation.Entities.RuleAction", b =>
                {
                    // Required cascade: each action needs an existing rule, and deleting a rule
                    // deletes its actions. The Rule reference on the action and the Actions
                    // collection on the rule are the two ends of this link.
                    b.HasOne("Alnerio.Domain.Automation.Aggregates.RuleDefinition", "Rule")
                        .WithMany("Actions")
                        .HasForeignKey("RuleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Rule");
                });

            modelBuilder.Entity("Alnerio.Domain.Customers.Entities.CustomerTransaction", b =>
                {
                    // The null navigation name means a transaction has no reference back to its
                    // customer; the customer reaches its rows through Transactions, and deleting
                    // the customer deletes them.
                    b.HasOne("Alnerio.Domain.Customers.Aggregates.Customer", null)
                        .WithMany("Transactions")
                        .HasForeignKey("CustomerId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.Entities.Entities.EntityScreenItem", b =>
                {
                    // Items need an existing screen and are deleted with it; the screen reaches
                    // them through Items.
                    b.HasOne("Alnerio.Domain.Entities.Entities.EntityScreen", null)
                        .WithMany("Items")
                        .HasForeignKey("ScreenId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.Identity.Entities.UserProfile", b =>
                {
                    // Optional link: deleting a branch sets BranchId to NULL on its user profiles
                    // instead of deleting them or failing.
                    b.HasOne("Alnerio.Domain.Identity.Entities.BranchEntity", null)
                        .WithMany()
                        .HasForeignKey("BranchId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Same set-null rule for roles, so users of a deleted role keep their profile
                    // with RoleId NULL.
                    b.HasOne("Alnerio.Domain.Identity.Entities.Role", null)
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.SetNull);
                });

            modelBuilder.Entity("Alnerio.Domain.Inventory.Aggregates.InventoryItem", b =>
                {
                    // Restrict: a unit used as any item's base unit cannot be deleted; the delete
                    // fails until no item refers to it.
                    b.HasOne("Alnerio.Domain.Inventory.Entities.UnitOfMeasurement", null)
                        .WithMany()
                        .HasForeignKey("BaseUomId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.BatchStock", b =>
                {
                    // Restrict from inventory items. Batch rows, serial records, movements and
                    // recipe rows all restrict their item, so deleting an item succeeds, and
                    // cascades to branch_stock, only when none of those rows refer to it.
                    b.HasOne("Alnerio.Domain.Inventory.Aggregates.InventoryItem", null)
                        .WithMany()
                        .HasForeignKey("InventoryItemId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Restrict to the receiving movement. With the set-null link from
                    // stock_movements back to batch_stock, the two tables refer to each other: a
                    // batch can be deleted, which clears BatchStockId on its movements, but its
                    // receiving movement cannot be deleted while the batch exists.
                    b.HasOne("Alnerio.Domain.Inventory.Entities.StockMovement", null)
                        .WithMany()
                        .HasForeignKey("ReceivedMovementId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.BranchStock", b =>
                {
                    // Cascade: deleting an inventory item deletes its branch stock rows, subject
                    // to the restricts from other tables on the same item.
                    b.HasOne("Alnerio.Domain.Inventory.Aggregates.InventoryItem", null)
                        .WithMany()
                        .HasForeignKey("InventoryItemId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.ProductRecipe", b =>
                {
                    // Restrict to the inventory item, with an InventoryItem reference on the
                    // recipe row so the item can be loaded with it.
                    b.HasOne("Alnerio.Domain.Inventory.Aggregates.InventoryItem", "InventoryItem")
                        .WithMany()
                        .HasForeignKey("InventoryItemId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Cascade from products: deleting product P deletes its recipe rows, and the
                    // restricts on items and units do not block this, since they point the other
                    // way.
                    b.HasOne("Alnerio.Domain.Catalog.Aggregates.Product", null)
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Restrict: a unit used in any recipe row cannot be deleted.
                    b.HasOne("Alnerio.Domain.Inventory.Entities.UnitOfMeasurement", null)
                        .WithMany()
                        .HasForeignKey("UomId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.Navigation("InventoryItem");
                });

            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.SerialNumberRecord", b =>
                {
                    // Restrict from inventory items and, in the next link, from the receiving
                    // movement: neither can be deleted while a serial record refers to it.
                    b.HasOne("Alnerio.Domain.Inventory.Aggregates.InventoryItem", null)
                        .WithMany()
                        .HasForeignKey("InventoryItemId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Alnerio.Domain.Inventory.Entities.StockMovement", null)
                        .WithMany()
                        .HasForeignKey("ReceivedMovementId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.Inventory.Entities.StockMovement", b =>
                {
                    // Optional set-null link: deleting a batch clears BatchStockId on its
                    // movements and keeps the movements.
                    b.HasOne("Alnerio.Domain.Inventory.Entities.BatchStock", null)
                        .WithMany()
                        .HasForeignKey("BatchStockId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // Restrict: items and units that have movements cannot be deleted, so deleting
                    // them never removes movement history.
                    b.HasOne("Alnerio.Domain.Inventory.Aggregates.InventoryItem", null)
                        .WithMany()
                        .HasForeignKey("InventoryItemId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Alnerio.Domain.Inventory.Entities.UnitOfMeasurement", null)
                        .WithMany()
                        .HasForeignKey("UomId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.KDS.Entities.KdsOrderLine", b =>
                {
                    // Cascade: deleting a Kds ticket deletes its order lines, which the ticket
                    // reaches through OrderLines.
                    b.HasOne("Alnerio.Domain.KDS.Entities.KdsTicket", null)
                        .WithMany("OrderLines")
                        .HasForeignKey("KdsTicketId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.KDS.Entities.KdsStationRouting", b =>
                {
                    // Cascade from stations to routing rows, while the next block restricts
                    // tickets: a station with any Kds ticket cannot be deleted, and a station with
                    // only routing rows takes them with it.
                    b.HasOne("Alnerio.Domain.KDS.Entities.KdsStation", null)
                        .WithMany()
                        .HasForeignKey("StationId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.KDS.Entities.KdsTicket", b =>
                {
                    b.HasOne("Alnerio.Domain.KDS.Entities.KdsStation", null)
                        .WithMany()
                        .HasForeignKey("StationId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.POS.Aggregates.Ticket", b =>
                {
                    // TicketDetails is owned by Ticket and stored in the tickets table itself,
                    // under details_ column names, so loading a ticket brings its details with no
                    // join.
                    b.OwnsOne("Alnerio.Domain.POS.ValueObjects.TicketDetails", "Details", b1 =>
                        {
                            // The owned type's key is TicketId, which shares the tickets primary
                            // key column; WithOwner below also makes it the foreign key to the
                            // owner.
                            b1.Property<System.Guid>("TicketId")
                                .HasColumnType("TEXT");

                            // Optional address text of up to 500 characters in the column
                            // details_delivery_address.
                            b1.Property<string>("DeliveryAddress")
                                .HasMaxLength(500)
                                .HasColumnType("TEXT")
                                .HasColumnName("details_delivery_address");

                            // This and the next two flags are required and stored as INTEGER 0 or
                            // 1 under details_ column names.
                            b1.Property<bool>("RequiresAddressSnapshot")
                                .HasColumnType("INTEGER")
                                .HasColumnName("details_requires_address");

                            b1.Property<bool>("RequiresCustomerSnapshot")
                                .HasColumnType("INTEGER")
                                .HasColumnName("details_requires_customer");

                            b1.Property<bool>("RequiresScheduledAtSnapshot")
                                .HasColumnType("INTEGER")
                                .HasColumnName("details_requires_scheduled_at");

                            // DateTimeOffset is stored as TEXT that includes the offset, so string
                            // order follows the written values, not the instants: 10:00 at +02:00
                            // sorts after 09:00 at +00:00, although it is an hour earlier.
                            b1.Property<System.DateTimeOffset?>("ScheduledAt")
                                .HasColumnType("TEXT")
                                .HasColumnName("details_scheduled_at");

                            b1.HasKey("TicketId");

                            // Mapping to tickets puts these columns in the owner's table instead
                            // of a table of their own.
                            b1.ToTable("tickets");

                            b1.WithOwner()
                                .HasForeignKey("TicketId");
                        });

                    // Required dependent: every ticket must have its Details, so EF Core creates
                    // the TicketDetails object whenever it loads a ticket, even when all of its
                    // nullable columns are NULL.
                    b.Navigation("Details")
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.POS.Entities.OrderLine", b =>
                {
                    // Cascade: deleting a ticket deletes its order lines and, through them, their
                    // modifiers; OrderLines on Ticket is the collection end.
                    b.HasOne("Alnerio.Domain.POS.Aggregates.Ticket", null)
                        .WithMany("OrderLines")
                        .HasForeignKey("TicketId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.POS.Entities.OrderLineModifier", b =>
                {
                    b.HasOne("Alnerio.Domain.POS.Entities.OrderLine", null)
                        .WithMany("Modifiers")
                        .HasForeignKey("OrderLineId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.POS.Entities.Payment", b =>
                {
                    // Cascade: payments are deleted with their ticket, which reaches them through
                    // Payments.
                    b.HasOne("Alnerio.Domain.POS.Aggregates.Ticket", null)
                        .WithMany("Payments")
                        .HasForeignKey("TicketId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.POS.Entities.TicketCalculation", b =>
                {
                    // Cascade: calculations are deleted with their ticket, which reaches them
                    // through Calculations.
                    b.HasOne("Alnerio.Domain.POS.Aggregates.Ticket", null)
                        .WithMany("Calculations")
                        .HasForeignKey("TicketId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.POS.Entities.TicketEntityLink", b =>
                {
                    // Cascade: entity links are deleted with their ticket, which reaches them
                    // through EntityLinks.
                    b.HasOne("Alnerio.Domain.POS.Aggregates.Ticket", null)
                        .WithMany("EntityLinks")
                        .HasForeignKey("TicketId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.POS.Entities.TicketTag", b =>
                {
                    // Cascade: tags are deleted with their ticket, which reaches them through
                    // Tags.
                    b.HasOne("Alnerio.Domain.POS.Aggregates.Ticket", null)
                        .WithMany("Tags")
                        .HasForeignKey("TicketId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.Printing.Entities.PrintJob", b =>
                {
                    // Restrict: a printer with any print job cannot be deleted; the Printer
                    // reference lets a job load its printer.
                    b.HasOne("Alnerio.Domain.Printing.Entities.Printer", "Printer")
                        .WithMany()
                        .HasForeignKey("PrinterId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Optional set-null link: deleting a template clears TemplateId on its jobs
                    // and keeps the jobs, whose Template reference is then null.
                    b.HasOne("Alnerio.Domain.Printing.Entities.PrintTemplate", "Template")
                        .WithMany()
                        .HasForeignKey("TemplateId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Printer");

                    b.Navigation("Template");
                });

            modelBuilder.Entity("Alnerio.Domain.Procurement.Entities.PurchaseOrderLine", b =>
                {
                    // Cascade: deleting a purchase order deletes its lines.
                    b.HasOne("Alnerio.Domain.Procurement.Aggregates.PurchaseOrder", null)
                        .WithMany("Lines")
                        .HasForeignKey("PurchaseOrderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.Procurement.Entities.StockCountLine", b =>
                {
                    // Cascade: deleting a stock count deletes its lines.
                    b.HasOne("Alnerio.Domain.Procurement.Aggregates.StockCount", null)
                        .WithMany("Lines")
                        .HasForeignKey("StockCountId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Alnerio.Domain.Shifts.Entities.CashMovement", b =>
                {
                    // Cascade: deleting a shift deletes its cash movements.
                    b.HasOne("Alnerio.Domain.Shifts.Aggregates.Shift", null)
                        .WithMany("CashMovements")
                        .HasForeignKey("ShiftId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // Navigation pass: these blocks name the collection ends of the relationships above on
            // their principal types, such as Actions on a rule, so EF Core can fill them when a
            // principal is loaded with its children.
            modelBuilder.Entity("Alnerio.Domain.Automation.Aggregates.RuleDefinition", b =>
                {
                    b.Navigation("Actions");
                });

            modelBuilder.Entity("Alnerio.Domain.Customers.Aggregates.Customer", b =>
                {
                    b.Navigation("Transactions");
                });

            modelBuilder.Entity("Alnerio.Domain.Entities.Entities.EntityScreen", b =>
                {
                    b.Navigation("Items");
                });

            modelBuilder.Entity("Alnerio.Domain.KDS.Entities.KdsTicket", b =>
                {
                    b.Navigation("OrderLines");
                });

            // A ticket has five child collections, each deleted with it: calculations, entity
            // links, order lines, payments and tags.
            modelBuilder.Entity("Alnerio.Domain.POS.Aggregates.Ticket", b =>
                {
                    b.Navigation("Calculations");

                    b.Navigation("EntityLinks");

                    b.Navigation("OrderLines");

                    b.Navigation("Payments");

                    b.Navigation("Tags");
                });

            // OrderLine is both a child of Ticket and the principal of its own Modifiers
            // collection.
            modelBuilder.Entity("Alnerio.Domain.POS.Entities.OrderLine", b =>
                {
                    b.Navigation("Modifiers");
                });

            modelBuilder.Entity("Alnerio.Domain.Procurement.Aggregates.PurchaseOrder", b =>
                {
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("Alnerio.Domain.Procurement.Aggregates.StockCount", b =>
                {
                    b.Navigation("Lines");
                });

            modelBuilder.Entity("Alnerio.Domain.Shifts.Aggregates.Shift", b =>
                {
                    b.Navigation("CashMovements");
                });
        }
    }
}
