using Microsoft.EntityFrameworkCore;

using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Catalog.Pricing;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Issuance;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Infrastructure.Sqlite.Persistence.Converters;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// EF Core context for the desktop's single SQLite database: the same tables as the PostgreSQL
/// TenantDbContext, with snake_case table names, money as scaled INTEGER and an INTEGER
/// <c>row_version</c>. The sets and the save stamping are TenantDbContext's; only the model differs.
/// </summary>
public class SqliteDbContext : Alnerio.Infrastructure.Persistence.TenantDbContext
{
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

    /// <summary>
    /// Builds the SQLite model in place of the PostgreSQL one (the base's model is not applied).
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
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
}
