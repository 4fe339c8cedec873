/*
 * Handlers code against this interface instead of a concrete context, so the same query and save
 * logic runs on both providers. Beyond the table sets it exposes Database for transactions,
 * ChangeTracker and Entry for entry state, Set for any mapped type, and SaveChangesAsync.
 * DailyQuantityAdjuster shows the usual order: read with AsNoTracking, begin a transaction through
 * Database, add or change entities, then save and commit. If that save fails on a key collision,
 * it detaches its own additions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;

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

namespace Alnerio.Application.Common.Interfaces;

/// <summary>
/// The tenant database as the application sees it: one DbSet per table plus the context members
/// handlers use directly. Implemented by the PostgreSQL TenantDbContext and the desktop SQLite
/// context; factory-created instances are disposed with <c>await using</c>.
/// </summary>
public interface ITenantDbContext : IAsyncDisposable, IDisposable
{
    DbSet<TenantMetadata> TenantMetadata { get; }
    DbSet<BranchEntity> Branches { get; }
    DbSet<UserProfile> UserProfiles { get; }
    /// <summary>
    /// The daily-quantity step reads only QuantityDecimals from here and passes it, with the day's
    /// unit code, to quantity validation.
    /// </summary>
    DbSet<Product> Products { get; }
    DbSet<PriceList> PriceLists { get; }
    DbSet<PriceListEntry> PriceListEntries { get; }
    DbSet<Menu> Menus { get; }
    DbSet<MenuEntry> MenuEntries { get; }
    DbSet<TicketTimer> TicketTimers { get; }
    /// <summary>
    /// The per-branch product configuration; the daily-quantity step takes only the active row for
    /// a product and branch and throws not found when there is none.
    /// </summary>
    DbSet<ProductDailyAvailability> ProductDailyAvailabilities { get; }
    /// <summary>
    /// Day rows; the open day for a product and branch is the one with a null ClosedAt, and when
    /// none is open the counter route throws a closed-day error.
    /// </summary>
    DbSet<DailyAvailabilityDay> DailyAvailabilityDays { get; }
    /// <summary>
    /// One row per adjustment, holding the quantity or target, the remaining count before and
    /// after, the user, the terminal and an optional key; a duplicate key fails the save and
    /// IDailyAvailabilityCollisionDetector recognizes that failure.
    /// </summary>
    DbSet<DailyAvailabilityAdjustment> DailyAvailabilityAdjustments { get; }
    DbSet<ScaleBarcodeRule> ScaleBarcodeRules { get; }
    DbSet<Category> Categories { get; }
    DbSet<CalculationType> CalculationTypes { get; }
    DbSet<Ticket> Tickets { get; }
    DbSet<OrderLine> OrderLines { get; }
    DbSet<OrderLineRecipeCustomization> OrderLineRecipeCustomizations { get; }
    DbSet<RecipeSubstituteOption> RecipeSubstituteOptions { get; }
    DbSet<Payment> Payments { get; }
    DbSet<EntityType> EntityTypes { get; }
    DbSet<EntityInstance> EntityInstances { get; }
    DbSet<FeatureFlag> FeatureFlags { get; }
    DbSet<AuditLogEntry> AuditLog { get; }
    DbSet<TicketCalculation> TicketCalculations { get; }
    DbSet<TicketEntityLink> TicketEntityLinks { get; }
    DbSet<TicketTag> TicketTags { get; }
    DbSet<InventoryItem> InventoryItems { get; }
    DbSet<BranchStock> BranchStocks { get; }
    DbSet<Store> Stores { get; }
    DbSet<StockTransfer> StockTransfers { get; }
    DbSet<UnitOfMeasurement> UnitsOfMeasurement { get; }
    DbSet<StockMovement> StockMovements { get; }
    DbSet<ProductRecipe> ProductRecipes { get; }
    DbSet<ProductImage> ProductImages { get; }
    DbSet<ImportDraft> ImportDrafts { get; }
    DbSet<ImportDraftRow> ImportDraftRows { get; }
    DbSet<ImportDraftCommit> ImportDraftCommits { get; }
    DbSet<BatchStock> BatchStocks { get; }
    DbSet<SerialNumberRecord> SerialNumbers { get; }
    DbSet<Terminal> Terminals { get; }
    DbSet<Printer> Printers { get; }
    DbSet<PrinterRouting> PrinterRoutings { get; }
    DbSet<PrintDocument> PrintDocuments { get; }
    DbSet<PrintDocumentTarget> PrintDocumentTargets { get; }
    DbSet<PrintTemplate> PrintTemplates { get; }
    DbSet<PrintJob> PrintJobs { get; }
    DbSet<RuleDefinition> RuleDefinitions { get; }
    DbSet<RuleAction> RuleActions { get; }
    DbSet<RuleDepartment> RuleDepartments { get; }
    DbSet<TicketStateDefinition> TicketStateDefinitions { get; }
    DbSet<TicketStateTransition> TicketStateTransitions { get; }
    DbSet<TicketStateGroup> TicketStateGroups { get; }
    DbSet<TicketStateGroupTicketType> TicketStateGroupTicketTypes { get; }
    DbSet<TicketStatusValue> TicketStatusValues { get; }
    DbSet<TicketStatusHistory> TicketStatusHistory { get; }
    DbSet<RuleExecutionLog> RuleExecutionLog { get; }
    DbSet<ProductModifierGroup> ProductModifierGroups { get; }
    DbSet<ProductModifierEntity> ProductModifiers { get; }
    DbSet<ProductVariantEntity> ProductVariants { get; }
    DbSet<Shift> Shifts { get; }
    DbSet<CashMovement> CashMovements { get; }
    /// <summary>
    /// Alnerio.Domain.Entities.Entities is not among the usings, so these two types are named in
    /// full; the KDS and deferred-event sets below are written the same way.
    /// </summary>
    DbSet<Alnerio.Domain.Entities.Entities.EntityScreen> EntityScreens { get; }
    DbSet<Alnerio.Domain.Entities.Entities.EntityScreenItem> EntityScreenItems { get; }
    DbSet<PaymentMethod> PaymentMethods { get; }
    DbSet<TicketType> TicketTypes { get; }
    DbSet<TicketTypeRequiredEntityType> TicketTypeRequiredEntityTypes { get; }
    DbSet<TicketNumerator> TicketNumerators { get; }
    DbSet<Department> Departments { get; }
    DbSet<DepartmentEntityScreen> DepartmentEntityScreens { get; }
    DbSet<UserDepartment> UserDepartments { get; }
    DbSet<Role> Roles { get; }
    DbSet<TenantSettings> TenantSettings { get; }
    DbSet<Alnerio.Domain.KDS.Entities.KdsStation> KdsStations { get; }
    DbSet<Alnerio.Domain.KDS.Entities.KdsStationRouting> KdsStationRoutings { get; }
    /// <summary>
    /// The ticket rows that the SQLite KDS workers advance and delete; those workers pass the whole
    /// context to shared static steps rather than this set.
    /// </summary>
    DbSet<Alnerio.Domain.KDS.Entities.KdsTicket> KdsTickets { get; }
    DbSet<Alnerio.Domain.KDS.Entities.KdsOrderLine> KdsOrderLines { get; }
    DbSet<Notification> Notifications { get; }
    DbSet<Supplier> Suppliers { get; }
    DbSet<PurchaseOrder> PurchaseOrders { get; }
    DbSet<PurchaseOrderLine> PurchaseOrderLines { get; }
    DbSet<PurchaseInvoice> PurchaseInvoices { get; }
    DbSet<PurchaseInvoiceLine> PurchaseInvoiceLines { get; }
    DbSet<SupplierTransaction> SupplierTransactions { get; }
    DbSet<SupplierReturn> SupplierReturns { get; }
    DbSet<SupplierReturnLine> SupplierReturnLines { get; }
    DbSet<CustomerReturn> CustomerReturns { get; }
    DbSet<StockCount> StockCounts { get; }
    DbSet<StockCountLine> StockCountLines { get; }
    DbSet<BatchRecall> BatchRecalls { get; }
    DbSet<DestructionLog> DestructionLogs { get; }
    DbSet<RmaRequest> RmaRequests { get; }
    DbSet<Customer> Customers { get; }
    DbSet<CustomerTransaction> CustomerTransactions { get; }
    DbSet<DeviceSnapshot> DeviceSnapshots { get; }
    DbSet<TelemetryOutboxEntry> TelemetryOutbox { get; }
    DbSet<TelemetryDailyClaim> TelemetryDailyClaims { get; }
    DbSet<SaleRevision> SaleRevisions { get; }
    DbSet<ReceiptIssuance> ReceiptIssuances { get; }
    DbSet<SplitReceiptOrigin> SplitReceiptOrigins { get; }
    DbSet<Alnerio.Domain.Common.Entities.DeferredEvent> DeferredEvents { get; }
    DbSet<Alnerio.Domain.Common.Entities.TillWriteKey> TillWriteKeys { get; }

    /// <summary>
    /// A transaction begun here covers every save on this context until commit or rollback;
    /// disposing it while uncommitted rolls it back, as the await using in DailyQuantityAdjuster
    /// does when an exception leaves the method.
    /// </summary>
    DatabaseFacade Database { get; }
    /// <summary>
    /// DailyQuantityAdjuster snapshots the tracked entities before its transaction. After a key
    /// collision it detaches every entry not in that snapshot, so the rolled-back inserts are not
    /// written by a later save.
    /// </summary>
    ChangeTracker ChangeTracker { get; }
    /// <summary>
    /// Setting an entry's State here changes what the next SaveChangesAsync writes for that entity.
    /// </summary>
    EntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class;
    /// <summary>
    /// Reaches mapped types that have no named property on this interface; using it for an unmapped
    /// type fails when it is queried.
    /// </summary>
    DbSet<TEntity> Set<TEntity>() where TEntity : class;
    /// <summary>
    /// Returns the number of entries written; unique-key failures surface as DbUpdateException,
    /// which the collision detector interfaces classify.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
