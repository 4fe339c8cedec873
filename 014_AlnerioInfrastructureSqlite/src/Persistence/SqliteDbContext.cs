using Microsoft.EntityFrameworkCore;

using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.DailyAvailability;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Catalog.Pricing;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Issuance;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Domain.Shifts.Entities;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Customers.Aggregates;
using Alnerio.Domain.Customers.Entities;
using Alnerio.Domain.Devices.Snapshots;
using Alnerio.Domain.Telemetry.Entities;
using Alnerio.Domain.Import;
using Alnerio.Infrastructure.Sqlite.Persistence.Converters;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// EF Core context for the desktop's single SQLite database: the same tables as the PostgreSQL
/// TenantDbContext, with snake_case table names, money as scaled INTEGER and an INTEGER
/// <c>row_version</c>. On save it stamps tenant ids and audit times on tracked entries.
/// </summary>
public class SqliteDbContext : DbContext, Application.Common.Interfaces.ITenantDbContext
{
    /// <summary>
    /// New ITenantScoped entities are stamped with this id when they are saved.
    /// </summary>
    private Guid _currentTenantId;
    public Guid CurrentTenantId { get => _currentTenantId; set => _currentTenantId = value; }

    public DbSet<TenantMetadata> TenantMetadata => Set<TenantMetadata>();
    public DbSet<BranchEntity> Branches => Set<BranchEntity>();
    public DbSet<UserProfile> UserProfiles => Set<UserProfile>();
    public DbSet<Product> Products => Set<Product>();
    
    // Pricing
    public DbSet<PriceList> PriceLists => Set<PriceList>();
    public DbSet<PriceListEntry> PriceListEntries => Set<PriceListEntry>();
    public DbSet<Menu> Menus => Set<Menu>();
    public DbSet<MenuEntry> MenuEntries => Set<MenuEntry>();
    public DbSet<TicketTimer> TicketTimers => Set<TicketTimer>();

    // Daily Availability
    public DbSet<ProductDailyAvailability> ProductDailyAvailabilities => Set<ProductDailyAvailability>();
    public DbSet<DailyAvailabilityDay> DailyAvailabilityDays => Set<DailyAvailabilityDay>();
    public DbSet<DailyAvailabilityAdjustment> DailyAvailabilityAdjustments => Set<DailyAvailabilityAdjustment>();
    
    // Scale barcode rules
    public DbSet<ScaleBarcodeRule> ScaleBarcodeRules => Set<ScaleBarcodeRule>();

    // Product Categories
    public DbSet<Category> Categories => Set<Category>();

    // Calculation Types
    public DbSet<CalculationType> CalculationTypes => Set<CalculationType>();

    // POS
    public DbSet<Ticket> Tickets => Set<Ticket>();
    public DbSet<OrderLine> OrderLines => Set<OrderLine>();
    public DbSet<OrderLineModifier> OrderLineModifiers => Set<OrderLineModifier>();

    public DbSet<OrderLineRecipeCustomization> OrderLineRecipeCustomizations => Set<OrderLineRecipeCustomization>();
    public DbSet<RecipeSubstituteOption> RecipeSubstituteOptions => Set<RecipeSubstituteOption>();
    public DbSet<Payment> Payments => Set<Payment>();

    // Entity Binding
    public DbSet<EntityType> EntityTypes => Set<EntityType>();
    public DbSet<EntityInstance> EntityInstances => Set<EntityInstance>();

    // Settings
    public DbSet<FeatureFlag> FeatureFlags => Set<FeatureFlag>();

    // Audit
    public DbSet<AuditLogEntry> AuditLog => Set<AuditLogEntry>();

    // Calculations
    public DbSet<TicketCalculation> TicketCalculations => Set<TicketCalculation>();

    // Link POS to External Entities
    public DbSet<TicketEntityLink> TicketEntityLinks => Set<TicketEntityLink>();
    
    // Generic Ticket Tags
    public DbSet<TicketTag> TicketTags => Set<TicketTag>();

    // Inventory
    public DbSet<InventoryItem> InventoryItems => Set<InventoryItem>();
    public DbSet<BranchStock> BranchStocks => Set<BranchStock>();
    public DbSet<Store> Stores => Set<Store>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<StockTransferLine> StockTransferLines => Set<StockTransferLine>();
    public DbSet<UnitOfMeasurement> UnitsOfMeasurement => Set<UnitOfMeasurement>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<ProductRecipe> ProductRecipes => Set<ProductRecipe>();

    // Product images
    public DbSet<ProductImage> ProductImages => Set<ProductImage>();

    // Bulk import drafts
    public DbSet<ImportDraft> ImportDrafts => Set<ImportDraft>();
    public DbSet<ImportDraftRow> ImportDraftRows => Set<ImportDraftRow>();
    public DbSet<ImportDraftCommit> ImportDraftCommits => Set<ImportDraftCommit>();
    public DbSet<BatchStock> BatchStocks => Set<BatchStock>();
    public DbSet<SerialNumberRecord> SerialNumbers => Set<SerialNumberRecord>();

    // Terminals
    public DbSet<Terminal> Terminals => Set<Terminal>();

    // Printers
    public DbSet<Printer> Printers => Set<Printer>();

    // Printer routing
    public DbSet<PrinterRouting> PrinterRoutings => Set<PrinterRouting>();

    // Print documents
    public DbSet<PrintDocument> PrintDocuments => Set<PrintDocument>();
    public DbSet<PrintDocumentTarget> PrintDocumentTargets => Set<PrintDocumentTarget>();
    public DbSet<PrintTemplate> PrintTemplates => Set<PrintTemplate>();

    public DbSet<PrintJob> PrintJobs => Set<PrintJob>();

    // Rule Engine
    public DbSet<RuleDefinition> RuleDefinitions => Set<RuleDefinition>();
    public DbSet<RuleAction> RuleActions => Set<RuleAction>();
    public DbSet<RuleDepartment> RuleDepartments => Set<RuleDepartment>();
    public DbSet<TicketStateDefinition> TicketStateDefinitions => Set<TicketStateDefinition>();
    public DbSet<TicketStateTransition> TicketStateTransitions => Set<TicketStateTransition>();
    public DbSet<TicketStateGroup> TicketStateGroups => Set<TicketStateGroup>();
    public DbSet<TicketStateGroupTicketType> TicketStateGroupTicketTypes => Set<TicketStateGroupTicketType>();
    public DbSet<TicketStatusValue> TicketStatusValues => Set<TicketStatusValue>();
    public DbSet<TicketStatusHistory> TicketStatusHistory => Set<TicketStatusHistory>();
    public DbSet<RuleExecutionLog> RuleExecutionLog => Set<RuleExecutionLog>();

    // Modifiers
    public DbSet<ProductModifierGroup> ProductModifierGroups => Set<ProductModifierGroup>();
    public DbSet<ProductModifierEntity> ProductModifiers => Set<ProductModifierEntity>();

    // Product variants
    public DbSet<ProductVariantEntity> ProductVariants => Set<ProductVariantEntity>();

    // Shifts
    public DbSet<Shift> Shifts => Set<Shift>();
    public DbSet<CashMovement> CashMovements => Set<CashMovement>();

    // Custom Screens
    public DbSet<Alnerio.Domain.Entities.Entities.EntityScreen> EntityScreens => Set<Alnerio.Domain.Entities.Entities.EntityScreen>();
    public DbSet<Alnerio.Domain.Entities.Entities.EntityScreenItem> EntityScreenItems => Set<Alnerio.Domain.Entities.Entities.EntityScreenItem>();

    // Payment Methods
    public DbSet<PaymentMethod> PaymentMethods => Set<PaymentMethod>();

    // Ticket Types
    public DbSet<TicketType> TicketTypes => Set<TicketType>();
    public DbSet<TicketTypeRequiredEntityType> TicketTypeRequiredEntityTypes => Set<TicketTypeRequiredEntityType>();

    public DbSet<TicketNumerator> TicketNumerators => Set<TicketNumerator>();
    public DbSet<Department> Departments => Set<Department>();
    public DbSet<DepartmentEntityScreen> DepartmentEntityScreens => Set<DepartmentEntityScreen>();
    public DbSet<UserDepartment> UserDepartments => Set<UserDepartment>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<TenantSettings> TenantSettings => Set<TenantSettings>();

    // Kitchen Display System
    public DbSet<Alnerio.Domain.KDS.Entities.KdsStation> KdsStations => Set<Alnerio.Domain.KDS.Entities.KdsStation>();
    public DbSet<Alnerio.Domain.KDS.Entities.KdsStationRouting> KdsStationRoutings => Set<Alnerio.Domain.KDS.Entities.KdsStationRouting>();
    public DbSet<Alnerio.Domain.KDS.Entities.KdsTicket> KdsTickets => Set<Alnerio.Domain.KDS.Entities.KdsTicket>();
    public DbSet<Alnerio.Domain.KDS.Entities.KdsOrderLine> KdsOrderLines => Set<Alnerio.Domain.KDS.Entities.KdsOrderLine>();

    // Notifications
    public DbSet<Notification> Notifications => Set<Notification>();

    // Procurement
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseOrderLine> PurchaseOrderLines => Set<PurchaseOrderLine>();
    public DbSet<PurchaseInvoice> PurchaseInvoices => Set<PurchaseInvoice>();
    public DbSet<PurchaseInvoiceLine> PurchaseInvoiceLines => Set<PurchaseInvoiceLine>();
    public DbSet<SupplierTransaction> SupplierTransactions => Set<SupplierTransaction>();
    public DbSet<SupplierReturn> SupplierReturns => Set<SupplierReturn>();
    public DbSet<SupplierReturnLine> SupplierReturnLines => Set<SupplierReturnLine>();
    public DbSet<CustomerReturn> CustomerReturns => Set<CustomerReturn>();
    public DbSet<StockCount> StockCounts => Set<StockCount>();
    public DbSet<StockCountLine> StockCountLines => Set<StockCountLine>();
    public DbSet<BatchRecall> BatchRecalls => Set<BatchRecall>();
    public DbSet<DestructionLog> DestructionLogs => Set<DestructionLog>();
    public DbSet<RmaRequest> RmaRequests => Set<RmaRequest>();

    // Customers
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerTransaction> CustomerTransactions => Set<CustomerTransaction>();

    // Device snapshots
    public DbSet<DeviceSnapshot> DeviceSnapshots => Set<DeviceSnapshot>();

    // Telemetry: delivery log + daily summary claims
    public DbSet<TelemetryOutboxEntry> TelemetryOutbox => Set<TelemetryOutboxEntry>();
    public DbSet<TelemetryDailyClaim> TelemetryDailyClaims => Set<TelemetryDailyClaim>();

    // Issuance: sale revisions, receipt issuances, split receipt origins.
    public DbSet<SaleRevision> SaleRevisions => Set<SaleRevision>();
    public DbSet<ReceiptIssuance> ReceiptIssuances => Set<ReceiptIssuance>();
    public DbSet<SplitReceiptOrigin> SplitReceiptOrigins => Set<SplitReceiptOrigin>();

    // Deferred events
    public DbSet<Alnerio.Domain.Common.Entities.DeferredEvent> DeferredEvents => Set<Alnerio.Domain.Common.Entities.DeferredEvent>();

    // Till-write keys
    public DbSet<Alnerio.Domain.Common.Entities.TillWriteKey> TillWriteKeys
        => Set<Alnerio.Domain.Common.Entities.TillWriteKey>();

    /// <summary>
    /// Tables whose names are not the snake_case of their DbSet name (as the SQLite schema
    /// names them); entities with a configuration class name their table there.
    /// </summary>
    private static readonly Dictionary<string, string> TableNameExceptions = new()
    {
        [nameof(TenantMetadata)] = "_tenant_metadata",
        [nameof(BatchStocks)] = "batch_stock",
        [nameof(BranchStocks)] = "branch_stock",
        [nameof(DestructionLogs)] = "destruction_log",
        [nameof(Customers)] = "Customers",
        [nameof(CustomerTransactions)] = "CustomerTransactions",
    };

    /// <summary>
    /// Decimal columns stored at six decimal places (quantities in base units and rates); every
    /// other decimal is stored at the monetary scale of four.
    /// </summary>
    private static readonly HashSet<(string Table, string Column)> HighPrecisionColumns =
    [
        ("batch_stock", "InitialQuantity"), ("batch_stock", "RemainingQuantity"),
        ("calculation_types", "Rate"), ("stock_movements", "QuantityInBaseUnit"),
        ("product_recipes", "Quantity"), ("units_of_measurement", "ConversionFactor"),
    ];

    public SqliteDbContext(DbContextOptions<SqliteDbContext> options)
        : base(options)
    {
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        base.OnConfiguring(optionsBuilder);
        // Silence the pending model changes warning.
        optionsBuilder.ConfigureWarnings(w => w.Ignore(
            Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(SqliteDbContext).Assembly);
        // Entities with no SQLite port of their configuration take the PostgreSQL one; its jsonb
        // and xmin are turned into TEXT and row_version below.
        var sqliteConfigured = ConfiguredEntityTypes(typeof(SqliteDbContext));
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(Alnerio.Infrastructure.Persistence.TenantDbContext).Assembly,
            type => type.Namespace?.Contains("Configurations.Tenant") == true
                    && !ConfiguredEntityTypesOf(type).Any(sqliteConfigured.Contains));

        // Shapes EF cannot infer by convention, as the SQLite schema has them.
        modelBuilder.Entity<TenantMetadata>().HasKey(m => m.TenantId);
        // The permission list is kept in its backing field and stored as one TEXT column.
        modelBuilder.Entity<Role>().PrimitiveCollection<List<string>>("_permissions").HasColumnName("permissions");
        // Unique indexes whose failures the collision detectors read back ("UNIQUE constraint
        // failed: table.columns"); named as the PostgreSQL detectors know them.
        modelBuilder.Entity<PriceList>().HasIndex(e => new { e.TenantId, e.NameAr }).IsUnique();
        modelBuilder.Entity<PriceListEntry>().HasIndex(e => new { e.PriceListId, e.ProductId, e.VariantId, e.ModifierId }).IsUnique();
        modelBuilder.Entity<Menu>().HasIndex(e => new { e.TenantId, e.NameAr }).IsUnique();
        modelBuilder.Entity<MenuEntry>().HasIndex(e => new { e.MenuId, e.CategoryId, e.ProductId }).IsUnique();
        modelBuilder.Entity<ReceiptIssuance>().HasIndex(e => new { e.TenantId, e.TicketId, e.DedupKey }).IsUnique().HasDatabaseName("UX_receipt_issuances_dedup");
        modelBuilder.Entity<SaleRevision>().HasIndex(e => new { e.TenantId, e.TicketId, e.Revision }).IsUnique().HasDatabaseName("UX_sale_revisions_ticket_revision");
        modelBuilder.Entity<PrinterRouting>().HasIndex(e => new { e.TenantId, e.PrinterId, e.CategoryId }).IsUnique();
        modelBuilder.Entity<Printer>().HasIndex(e => new { e.TenantId, e.BranchId, e.Name }).IsUnique();
        modelBuilder.Entity<RuleDepartment>().HasIndex(e => new { e.RuleId, e.DepartmentId }).IsUnique().HasDatabaseName("ix_rule_departments_pair");
        // One running stopwatch per station; a replayed start carries the same idempotency key.
        modelBuilder.Entity<TicketTimer>().HasIndex(e => new { e.TenantId, e.EntityId }).IsUnique()
            .HasDatabaseName("ux_ticket_timers_running_station").HasFilter("\"State\" = 'Running'");
        modelBuilder.Entity<TicketTimer>().HasIndex(e => new { e.TenantId, e.IdempotencyKey }).IsUnique()
            .HasDatabaseName("ux_ticket_timers_idempotency_key");

        modelBuilder.Entity<ProductImage>(b =>
        {
            // One image per product, keyed by the product and removed with it.
            b.HasKey(i => i.ProductId);
            b.HasOne<Product>().WithOne().HasForeignKey<ProductImage>(i => i.ProductId).OnDelete(DeleteBehavior.Cascade);
            b.HasIndex(i => i.TenantId);
        });

        var setNames = GetType().GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .ToDictionary(p => p.PropertyType.GetGenericArguments()[0], p => p.Name);

        foreach (var entity in modelBuilder.Model.GetEntityTypes().Where(e => !e.IsOwned()).ToList())
        {
            // A table named by a configuration class stays; the rest take the snake_case of
            // their DbSet name.
            if (!setNames.TryGetValue(entity.ClrType, out var setName)) continue;
            if (TableNameExceptions.TryGetValue(setName, out var table))
                entity.SetTableName(table);
            else if (entity.GetTableName() == setName)
                entity.SetTableName(ToSnakeCase(setName));
        }

        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            var table = entity.GetTableName();
            foreach (var property in entity.GetProperties())
            {
                // Money and quantities are stored as scaled INTEGER so SQLite orders and sums them
                // numerically; a converter set by a configuration class stays.
                if (property.GetValueConverter() is null && property.ClrType == typeof(decimal))
                {
                    property.SetValueConverter(HighPrecisionColumns.Contains((table!, property.Name))
                        ? DecimalToLongConverter.HighPrecision : DecimalToLongConverter.Monetary);
                    property.SetColumnType("INTEGER");
                }
                else if (property.GetValueConverter() is null && property.ClrType == typeof(decimal?))
                {
                    property.SetValueConverter(HighPrecisionColumns.Contains((table!, property.Name))
                        ? NullableDecimalToLongConverter.HighPrecision : NullableDecimalToLongConverter.Monetary);
                    property.SetColumnType("INTEGER");
                }
                // Optimistic concurrency without PostgreSQL's xmin: an INTEGER row_version that
                // SqliteRowVersionInterceptor bumps on every update.
                else if (property.Name == "RowVersion" && property.ClrType == typeof(uint))
                {
                    property.SetColumnName("row_version");
                    property.SetColumnType("INTEGER");
                    property.SetDefaultValue(0u);
                    property.ValueGenerated = Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never;
                    property.IsConcurrencyToken = true;
                }
                else if (property.GetColumnType() == "jsonb")
                {
                    property.SetColumnType("TEXT");
                }
            }
        }
    }

    private static HashSet<Type> ConfiguredEntityTypes(Type contextType) =>
        contextType.Assembly.GetTypes().SelectMany(ConfiguredEntityTypesOf).ToHashSet();

    private static IEnumerable<Type> ConfiguredEntityTypesOf(Type configuration) =>
        configuration.GetInterfaces()
            .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntityTypeConfiguration<>))
            .Select(i => i.GetGenericArguments()[0]);

    private static string ToSnakeCase(string name) =>
        System.Text.RegularExpressions.Regex.Replace(name, "(?<!^)(?=[A-Z])", "_").ToLowerInvariant();

    /// <summary>
    /// Tenant ids and audit times are stamped on tracked entries before the base save writes them.
    /// </summary>
    public override int SaveChanges()
    {
        ApplyTenantAndAuditFields();
        return base.SaveChanges();
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        ApplyTenantAndAuditFields();
        return await base.SaveChangesAsync(cancellationToken);
    }

    private void ApplyTenantAndAuditFields()
    {
        foreach (var entry in ChangeTracker.Entries())
        {
            // Tenant stamping applies only to newly added entries. Modified entries keep the
            // TenantId they already carry.
            if (entry.State == EntityState.Added)
            {
                // Stamp TenantId on ITenantScoped entities
                if (entry.Entity is ITenantScoped tenantScoped)
                {
                    // An id already set on the entity is kept. While CurrentTenantId is
                    // Guid.Empty, new entities are left with an empty TenantId.
                    if (tenantScoped.TenantId == Guid.Empty && _currentTenantId != Guid.Empty)
                        tenantScoped.TenantId = _currentTenantId;
                }
            }

            if (entry.Entity is Domain.Common.Interfaces.IAuditable auditable)
            {
                if (entry.State == EntityState.Added)
                {
                    // Every insert overwrites CreatedAt with the current UTC time, so a value set
                    // by the caller does not survive the save.
                    auditable.CreatedAt = DateTime.UtcNow;
                }
                // ModifiedAt is not set on insert, so a new row keeps whatever ModifiedAt the
                // entity had before saving.
                if (entry.State == EntityState.Modified)
                {
                    // Only entries in the Modified state get a new time. Deleted and unchanged
                    // entries are left as they are.
                    auditable.ModifiedAt = DateTime.UtcNow;
                }
            }
        }
    }
}
