/*
 * Defines the EF Core context for one tenant's PostgreSQL database: its entity sets, how their
 * tables and concurrency columns are named, and what is filled in on each save. OnModelCreating
 * applies the tenant configuration classes, then renames each table that still carries its DbSet
 * property name to snake_case and maps uint RowVersion properties onto xmin. Callers set
 * CurrentTenantId and, optionally, an expected tenant id. Saves stamp TenantId and audit times on
 * tracked entities, and the async save first checks that the database's metadata row belongs to
 * the expected tenant. That check passes at most once per instance and is skipped while no
 * expected id is set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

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

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// The DbSet property names below do more than give access: OnModelCreating turns each into its
/// table name, so renaming a property renames its table unless a configuration class or
/// TableNameExceptions fixes the name.
/// </summary>
public class TenantDbContext : DbContext, Application.Common.Interfaces.ITenantDbContext
{
    /// <summary>
    /// Tenant written into new tenant-scoped entities on save; while it is empty, no stamping
    /// happens.
    /// </summary>
    private Guid _currentTenantId;
    public Guid CurrentTenantId { get => _currentTenantId; set => _currentTenantId = value; }

    /// <summary>
    /// Holds the canary row read by ValidateCanaryAsync; its key is TenantId and its table is
    /// _tenant_metadata.
    /// </summary>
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
    /// <summary>
    /// The table name comes from the property, not the type: serial_numbers, unless a configuration
    /// sets another.
    /// </summary>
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
    /// Used by TenantDbContextFactory, which builds these options with Npgsql and an optional
    /// interceptor.
    /// </summary>
    public TenantDbContext(DbContextOptions<TenantDbContext> options)
        : base(options)
    {
    }

    /// <summary>For the desktop SQLite twin, which keeps these sets and this stamping.</summary>
    protected TenantDbContext(DbContextOptions options)
        : base(options)
    {
    }

    /// <summary>
    /// Tenant the database must belong to; Guid.Empty means the canary check is skipped.
    /// </summary>
    private Guid _expectedTenantId;
    /// <summary>
    /// Set once the canary has matched, so later saves on this instance do not query the metadata
    /// table again.
    /// </summary>
    private bool _canaryValidated = false;

    /// <summary>
    /// Does not reset _canaryValidated, so an id set after a successful check is not verified again
    /// by this instance.
    /// </summary>
    public void SetExpectedTenantId(Guid tenantId)
    {
        _expectedTenantId = tenantId;
    }

    /// <summary>
    /// Reads the first metadata row and compares its TenantId with the expected id. A missing row
    /// or a mismatch throws and leaves the flag false, so the next call queries again.
    /// </summary>
    public async Task ValidateCanaryAsync(CancellationToken ct = default)
    {
        if (_canaryValidated || _expectedTenantId == Guid.Empty) return;

        // No filter or ordering is applied, so the table is expected to hold a single row.
        var canary = await TenantMetadata.FirstOrDefaultAsync(ct);
        if (canary == null)
            throw new InvalidOperationException("Tenant database missing _tenant_metadata canary row.");

        if (canary.TenantId != _expectedTenantId)
            throw new InvalidOperationException($"Tenant DB canary mismatch. Expected: {_expectedTenantId}, Found: {canary.TenantId}");

        _canaryValidated = true;
    }

    /// <summary>
    /// Runs for each context instance, on top of the options passed in through the constructors.
    /// </summary>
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
        // Applies only configuration classes whose namespace contains Configurations.Tenant;
        // classes elsewhere in the assembly, or with no namespace, are ignored. These run before
        // the renaming loop below, which relies on the table names they set.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(TenantDbContext).Assembly,
            type => type.Namespace?.Contains("Configurations.Tenant") == true);

        // Shapes EF cannot infer by convention, for the entities no configuration class maps.
        modelBuilder.Entity<TenantMetadata>().HasKey(m => m.TenantId);
        // The permission list is kept in its backing field (text[]), which the resolver reads.
        modelBuilder.Entity<Role>().PrimitiveCollection<List<string>>("_permissions").HasColumnName("Permissions");
        modelBuilder.Entity<ProductImage>(b =>
        {
            // One image per product, keyed by the product and removed with it.
            b.HasKey(i => i.ProductId);
            // A shared primary and foreign key makes this a one-to-one relationship with no
            // navigation property on either side.
            b.HasOne<Product>().WithOne().HasForeignKey<ProductImage>(i => i.ProductId).OnDelete(DeleteBehavior.Cascade);
            // TenantId gets its own index because the primary key is ProductId.
            b.HasIndex(i => i.TenantId);
        });

        // Maps each entity type to the name of its DbSet property. Reflection runs on the runtime
        // type, so a derived context's extra sets count too; two properties of the same entity
        // type would make ToDictionary throw.
        var setNames = GetType().GetProperties()
            .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
            .ToDictionary(p => p.PropertyType.GetGenericArguments()[0], p => p.Name);

        // Owned types are skipped, and the list is copied before the loop edits table names and
        // columns.
        foreach (var entity in modelBuilder.Model.GetEntityTypes().Where(e => !e.IsOwned()).ToList())
        {
            // A table named by a configuration class stays; the rest take the snake_case of
            // their DbSet name.
            if (setNames.TryGetValue(entity.ClrType, out var setName) && entity.GetTableName() == setName)
                entity.SetTableName(TableNameExceptions.TryGetValue(setName, out var table) ? table : ToSnakeCase(setName));

            // Optimistic concurrency on PostgreSQL's xmin system column, as the configured
            // entities map it.
            var rowVersion = entity.FindProperty("RowVersion");
            // Remaps only a uint property still mapped to a column literally named RowVersion; one
            // that a configuration gave another column name is left alone.
            if (rowVersion is not null && rowVersion.ClrType == typeof(uint) && rowVersion.GetColumnName() == "RowVersion")
            {
                rowVersion.SetColumnName("xmin");
                rowVersion.SetColumnType("xid");
                // Marked as generated on add and update so that EF reads the new xmin back after
                // each write. As a concurrency token it goes into the WHERE clause of updates and
                // deletes, so a row changed elsewhere makes the save fail with
                // DbUpdateConcurrencyException.
                rowVersion.ValueGenerated = Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.OnAddOrUpdate;
                rowVersion.IsConcurrencyToken = true;
            }
        }
    }

    /// <summary>Tables whose names are not the snake_case of their DbSet name.</summary>
    private static readonly Dictionary<string, string> TableNameExceptions = new()
    {
        [nameof(TenantMetadata)] = "_tenant_metadata",
        [nameof(BatchStocks)] = "batch_stock",
        [nameof(BranchStocks)] = "branch_stock",
        [nameof(DestructionLogs)] = "destruction_log",
    };

    /// <summary>
    /// Inserts an underscore before every capital letter except the first character, then
    /// lowercases: RuleExecutionLog gives rule_execution_log. Only A–Z start a new word, so digits
    /// join the word before them. A run of capitals splits letter by letter, so ABC gives a_b_c.
    /// </summary>
    protected static string ToSnakeCase(string name) =>
        System.Text.RegularExpressions.Regex.Replace(name, "(?<!^)(?=[A-Z])", "_").ToLowerInvariant();

    /// <summary>
    /// Stamps tenant and audit fields, then saves; this path does not call ValidateCanaryAsync.
    /// </summary>
    public override int SaveChanges()
    {
        ApplyTenantAndAuditFields();
        return base.SaveChanges();
    }

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Checked first, so a context pointed at the wrong tenant database throws before any
        // entity is stamped or written.
        await ValidateCanaryAsync(cancellationToken);
        ApplyTenantAndAuditFields();
        return await base.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Walks every tracked entry once and sets values before the base save, so they are part of the
    /// same write. Under default settings, Entries() detects changes first, so edited entities
    /// already show as Modified.
    /// </summary>
    private void ApplyTenantAndAuditFields()
    {
        foreach (var entry in ChangeTracker.Entries())
        {
            if (entry.State == EntityState.Added)
            {
                // Stamp TenantId on ITenantScoped entities
                if (entry.Entity is ITenantScoped tenantScoped)
                {
                    // A TenantId the caller already set is kept; if CurrentTenantId is also empty,
                    // the entity's TenantId is left empty here.
                    if (tenantScoped.TenantId == Guid.Empty && _currentTenantId != Guid.Empty)
                        tenantScoped.TenantId = _currentTenantId;
                }
            }

            if (entry.Entity is Domain.Common.Interfaces.IAuditable auditable)
            {
                if (entry.State == EntityState.Added)
                {
                    // Overwrites any CreatedAt the caller set. UtcNow is read per entity, so rows
                    // added in one save can differ by a few ticks.
                    auditable.CreatedAt = DateTime.UtcNow;
                }
                if (entry.State == EntityState.Modified)
                {
                    // Only Modified entries get ModifiedAt; Deleted and Unchanged ones are
                    // untouched, and CreatedAt is never changed on an update here.
                    auditable.ModifiedAt = DateTime.UtcNow;
                }
            }
        }
    }
}
