using Alnerio.Application.Automation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.Documents;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;
using Alnerio.Application.Inventory;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Settings;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Printing.Transport;
using Microsoft.EntityFrameworkCore;
using BranchEntity = Alnerio.Domain.Identity.Entities.BranchEntity;

namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Seeds core data for a newly registered tenant.
/// </summary>
public static class TenantInitializer
{
    /// <summary>
    /// Create the default branch, roles, admin profile, and document states for a new tenant.
    /// </summary>
    public static async Task InitializeAsync(
        Guid tenantId,
        Guid branchId,
        Guid userId,
        string userFullName,
        ITenantDbContext db,
        string businessName = "My Business",
        string baseCurrency = "EGP",
        string defaultLanguage = "ar",
        CancellationToken ct = default,
        string? defaultPrinterHostId = null,
        bool seedSamplePrinter = true)
    {
        // One timestamp is captured so every seeded row that takes a creation time shares the same
        // value.
        var now = DateTime.UtcNow;

        // 1. Create default branch
        SeedBranch(db, tenantId, branchId, now);

        // 2. Seed roles and get Admin role ID
        var adminRoleId = SeedRoles(db, tenantId);

        // 3. Create admin user profile with Admin role
        SeedUserProfile(db, tenantId, branchId, userId, userFullName, adminRoleId, now);

        // 4. Seed document states (workflow)
        SeedTicketStates(db, tenantId);

        // 5. Seed document transitions (workflow edges)
        SeedTicketTransitions(db, tenantId);

        // 6. Seed automation rules (system-managed)
        SeedAutomationRules(db, tenantId, now);

        // 7. Seed calculation types
        SeedCalculationTypes(db, tenantId, now);

        // 8. Seed feature flags
        SeedFeatureFlags(db, tenantId, null);

        // 9. Seed default units of measurement
        SeedUnitsOfMeasurement(db, tenantId, now);

        // 10. (Optional) Seed a sample printer for existing/test flows.
        // For fresh tenants this is disabled so they start empty and configure their own devices.
        if (seedSamplePrinter)
        {
            // When this step is skipped, hostId is never used. The print templates and document
            // types below are seeded whether or not a printer exists.
            SeedDefaultPrinter(db, tenantId, branchId, now, defaultPrinterHostId);
        }

        // 11. Seed print templates (receipt, kitchen)
        SeedPrintTemplates(db, tenantId, now);

        // 12. Seed payment methods (cash, card, digital wallet, on account)
        SeedPaymentMethods(db, tenantId);

        // 13. Seed default entity type (Table)
        SeedDefaultEntityType(db, tenantId);

        // 14. Seed default tenant settings
        SeedTenantSettings(db, tenantId, businessName, baseCurrency, defaultLanguage);

        // 15. Seed default ticket number series
        SeedDefaultNumerator(db, tenantId);

        // 16. Seed default ticket type + its paired department.
        //     Department must come AFTER TicketType because it carries TicketTypeId.
        var inStoreType = SeedDefaultTicketType(db, tenantId);
        // The department takes the ticket type's Id, names, colour, icon and RequiresCustomer
        // flag. It therefore has to be created from the instance returned by the step before it,
        // not from a freshly looked-up type.
        SeedDefaultDepartment(db, tenantId, inStoreType);

        // 17. Seed the built-in print document types with their default templates.
        await PrintDocumentsBootstrap.SeedAsync(db, tenantId, ct);

        // 18. Mark the already-shipped seeded system-role corrections as applied so the
        // on-load backfill doesn't re-run them on this fresh tenant.
        await SystemRolesUpgrader.MarkSeededBackfillsAsync(db, tenantId, ct);

        // 19. Mark the already-shipped data backfills as applied (same reasoning):
        // a fresh tenant is created with those corrections already seeded.
        await MarkSeededDataBackfillsAsync(db, tenantId, ct);

        // Nothing is persisted until this single save, so every seeded row lands in one save or
        // none do. Any step that throws (a cancelled lookup, a failed bootstrap) leaves the tenant
        // with no branch, roles or settings rather than a partial set.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Looks up <see cref="TenantMetadata"/> (change tracker first, then the database) and
    /// records every data-backfill key as applied.
    /// </summary>
    private static async Task MarkSeededDataBackfillsAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        // The tenant's metadata row may have been added earlier in this same unit of work and not
        // yet saved, so the change tracker is checked first. A plain database query would miss an
        // unsaved row and return null.
        var metadata = db.TenantMetadata.Local.FirstOrDefault(m => m.TenantId == tenantId)
                       ?? await db.TenantMetadata.FirstOrDefaultAsync(m => m.TenantId == tenantId, ct);
        // With no metadata row nothing is stamped, and the method returns quietly instead of
        // failing the whole initialization.
        if (metadata is null)
        {
            return;
        }

        // Stamping every key means the one-shot data backfills treat this tenant as already
        // corrected. The seed methods above already produce the corrected data, so a later run
        // would act on it a second time.
        foreach (var key in SeededDataBackfills)
        {
            metadata.MarkBackfillApplied(key);
        }
    }

    /// <summary>
    /// The default ticket number series every fresh tenant starts with.
    /// </summary>
    private static void SeedDefaultNumerator(ITenantDbContext db, Guid tenantId) =>
        db.TicketNumerators.Add(TicketNumerator.CreateDefault(tenantId));

    /// <summary>
    /// Seed a single default ticket type for the new tenant. Every tenant
    /// has at least one type their cashier can create from. The accompanying department is
    /// created in <see cref="SeedDefaultDepartment"/> (called immediately after).
    /// </summary>
    private static TicketType SeedDefaultTicketType(ITenantDbContext db, Guid tenantId)
    {
        // The key "in_store" is passed positionally between named arguments. That is only legal
        // while it stays in its declared parameter position.
        var inStoreType = TicketType.Create(
            tenantId: tenantId,
            "in_store",
            nameAr: "في المتجر", nameEn: "In-Store",
            color: "#0ea5e9", icon: "store",
            scheduledAtMode: ScheduledAtMode.Hidden,
            requiresCustomer: false,
            requiresAddress: false,
            sortOrder: 0);
        // Exactly one type is marked default here. Any further seeded type would need to leave
        // this flag off to keep a single default.
        inStoreType.MarkDefault();
        db.TicketTypes.Add(inStoreType);
        return inStoreType;
    }

    /// <summary>
    /// Seed the default department paired 1:1 with <paramref name="ticketType"/>. Every type must
    /// have at least one department that lists it — cashiers
    /// pick a department first, which implies the type.
    /// </summary>
    private static void SeedDefaultDepartment(ITenantDbContext db, Guid tenantId, TicketType ticketType)
    {
        var dept = Department.Create(
            tenantId,
            ticketType.NameAr, ticketType.NameEn, ticketType.Color, ticketType.Icon,
            ticketType.Id,
            entryMode: Alnerio.Domain.Settings.Enums.DepartmentEntryMode.Pos,
            sortOrder: 0,
            ticketTypeRequiresCustomer: ticketType.RequiresCustomer,
            // Tagged with the well-known key for the ticket type.
            bootstrapKey: WellKnownDepartments.BootstrapKeyFor(ticketType.Id));
        // The department is the default entry point paired with the default ticket type marked in
        // SeedDefaultTicketType.
        dept.MarkDefault();
        db.Departments.Add(dept);
    }

    private static void SeedBranch(ITenantDbContext db, Guid tenantId, Guid branchId, DateTime now)
    {
        // The caller supplies branchId, so the same id can be reused for the store, the user
        // profile and the printer. All of them must refer to this branch.
        var branch = BranchEntity.Create(tenantId, "الفرع الرئيسي", isDefault: true, id: branchId);

        db.Branches.Add(branch);

        // Seed the default storehouse for the branch
        var mainStore = Alnerio.Domain.Inventory.Entities.Store.CreateMain(tenantId, branchId, true);
        db.Stores.Add(mainStore);
    }

    private static void SeedUserProfile(ITenantDbContext db, Guid tenantId, Guid branchId,
        Guid userId, string fullName, Guid adminRoleId, DateTime now)
    {
        // The wildcard permission list sits alongside the Admin role assigned below. Actual access
        // is expected to come from the role's Permission.All list.
        var profile = UserProfile.Create(
            tenantId: tenantId,
            fullName: fullName,
            branchId: branchId,
            permissions: new List<string> { "*" }, // backward compat field
            createdBy: "system",
            id: userId);

        // Assign Admin role
        profile.AssignRole(adminRoleId);

        db.UserProfiles.Add(profile);
    }

    private static void SeedTicketStates(ITenantDbContext db, Guid tenantId)
    {
        // Every state is a system state; only "New" is initial. The transitions below define
        // the reachable flow, starting from New.
        var states = new[]
        {
            TicketStateDefinition.Create(tenantId, "New", "جديد", "New", "#9CA3AF",
                isInitial: true, isTerminal: false, isSystem: true, sortOrder: 1),
            TicketStateDefinition.Create(tenantId, "Open", "مفتوح", "Open", "#3B82F6",
                isInitial: false, isTerminal: false, isSystem: true, sortOrder: 2),
            TicketStateDefinition.Create(tenantId, "Locked", "مقفل", "Locked", "#F59E0B",
                isInitial: false, isTerminal: false, isSystem: true, sortOrder: 3),
            TicketStateDefinition.Create(tenantId, "Paid", "مدفوع", "Paid", "#10B981",
                isInitial: false, isTerminal: false, isSystem: true, sortOrder: 4),
            TicketStateDefinition.Create(tenantId, "Closed", "مغلق", "Closed", "#6B7280",
                isInitial: false, isTerminal: true, isSystem: true, sortOrder: 5),
            TicketStateDefinition.Create(tenantId, "Voided", "ملغي", "Voided", "#EF4444",
                isInitial: false, isTerminal: true, isSystem: true, sortOrder: 6)
        };

        db.TicketStateDefinitions.AddRange(states);
    }

    private static void SeedTicketTransitions(ITenantDbContext db, Guid tenantId)
    {
        // A ticket must be paid before it can close, and only New or Open tickets can be voided.
        // Locked and Paid tickets have to return to Open before voiding.
        var transitions = new[]
        {
            // Forward flow
            TicketStateTransition.Create(tenantId, "New", "Open"),
            TicketStateTransition.Create(tenantId, "Open", "Locked"),
            TicketStateTransition.Create(tenantId, "Locked", "Open"),
            TicketStateTransition.Create(tenantId, "Open", "Paid"),
            TicketStateTransition.Create(tenantId, "Locked", "Paid"),
            TicketStateTransition.Create(tenantId, "Paid", "Closed"),
            // Return to previous state
            TicketStateTransition.Create(tenantId, "Paid", "Open"),
            // Void
            TicketStateTransition.Create(tenantId, "New", "Voided"),
            TicketStateTransition.Create(tenantId, "Open", "Voided")
            // Note: Closed/Voided are terminal — no outgoing transitions
        };

        db.TicketStateTransitions.AddRange(transitions);
    }

    /// <summary>
    /// The now parameter is not used here; each rule factory builds its own rule for the tenant.
    /// </summary>
    private static void SeedAutomationRules(ITenantDbContext db, Guid tenantId, DateTime now)
    {
        // Inventory deduction
        db.RuleDefinitions.Add(SystemRuleDefaults.CreateDeductInventoryRule(tenantId));

        // Receipt printing
        db.RuleDefinitions.Add(SystemRuleDefaults.CreatePrintReceiptRule(tenantId));

        // Inventory reversal
        db.RuleDefinitions.Add(SystemRuleDefaults.CreateReverseInventoryReopenRule(tenantId));

        // Entity occupation on first order
        db.RuleDefinitions.Add(SystemRuleDefaults.CreateEntityOccupiedFirstOrderRule(tenantId));

        // Entity release
        db.RuleDefinitions.Add(SystemRuleDefaults.CreateEntityReleaseRule(tenantId));

        // Entity seating
        db.RuleDefinitions.Add(SystemRuleDefaults.CreateEntitySeatRule(tenantId));

        // Kitchen-station targeting rules
        db.RuleDefinitions.AddRange(SystemRuleDefaults.CreateStationRules(tenantId));

        // Settlement reversal on Closed/Voided
        db.RuleDefinitions.Add(SystemRuleDefaults.CreateClosedVoidReverseRule(tenantId));
    }

    private static void SeedCalculationTypes(ITenantDbContext db, Guid tenantId, DateTime now)
    {
        // The VAT percentage appears both in NameEn and in Rate, so a change to one must be
        // matched in the other. NearestPiaster applies to every seeded rate. For example, 14% of a
        // 99.99 subtotal is 13.9986, which is stored as 14.00.
        var vat = new CalculationType
        {
            Id = Guid.NewGuid(), TenantId = tenantId, NameAr = "ضريبة القيمة المضافة", NameEn = "VAT 14%",
            Method = CalculationMethod.Percentage, Basis = CalculationBasis.OnSubtotal,
            Rate = 14m, IsTax = true, RoundingRule = RoundingRule.NearestPiaster,
            SortOrder = 1, IsActive = true, CreatedAt = now
        };
        db.CalculationTypes.AddRange(
            vat,
            new CalculationType
            {
                Id = Guid.NewGuid(), TenantId = tenantId, NameAr = "خدمة", NameEn = "Service 12%",
                Method = CalculationMethod.Percentage, Basis = CalculationBasis.OnSubtotal,
                Rate = 12m, IsTax = false, IsSurcharge = true, RoundingRule = RoundingRule.NearestPiaster,
                SortOrder = 2, IsActive = true, IsQuickAccess = true, CreatedAt = now
            },
            new CalculationType
            {
                Id = Guid.NewGuid(), TenantId = tenantId, NameAr = "خصم 10%", NameEn = "10% Discount",
                Method = CalculationMethod.Percentage, Basis = CalculationBasis.OnSubtotal,
                Rate = 10m, IsTax = false, RoundingRule = RoundingRule.NearestPiaster,
                SortOrder = 10, IsActive = true, IsQuickAccess = true, CreatedAt = now
            },
            new CalculationType
            {
                Id = Guid.NewGuid(), TenantId = tenantId, NameAr = "خصم 20%", NameEn = "20% Discount",
                Method = CalculationMethod.Percentage, Basis = CalculationBasis.OnSubtotal,
                Rate = 20m, IsTax = false, RoundingRule = RoundingRule.NearestPiaster,
                SortOrder = 11, IsActive = true, IsQuickAccess = true, CreatedAt = now
            },
            new CalculationType
            {
                Id = Guid.NewGuid(), TenantId = tenantId, NameAr = "خصم موظفين", NameEn = "Staff Discount",
                Method = CalculationMethod.Percentage, Basis = CalculationBasis.OnSubtotal,
                Rate = 50m, IsTax = false, RoundingRule = RoundingRule.NearestPiaster,
                SortOrder = 12, IsActive = true, IsQuickAccess = true, MaxDiscountPercent = 50m, CreatedAt = now
            }
        );
    }

    /// <summary>
    /// InitializeAsync passes null here, and null becomes "". The empty string is listed in the
    /// KitchenDisplay check, so a tenant with no vertical starts with the kitchen display on.
    /// </summary>
    private static void SeedFeatureFlags(ITenantDbContext db, Guid tenantId, string? businessType)
    {
        // Core modules — always enabled
        db.FeatureFlags.AddRange(
            FeatureFlag.Create(tenantId, "Inventory", true),
            FeatureFlag.Create(tenantId, "Printing", true),
            FeatureFlag.Create(tenantId, "Procurement", true),
            FeatureFlag.Create(tenantId, "DailyAvailability", true)
        );

        // Vertical-specific flags
        var type = (businessType ?? string.Empty).ToLowerInvariant();
        // The empty-string case is what turns KitchenDisplay on when no vertical is given.
        db.FeatureFlags.Add(FeatureFlag.Create(tenantId,
            "KitchenDisplay",
            type is "fnb" or "restaurant" or "cafe" or "bakery" or ""));

        // Comparisons use the lowercased type, so "Pharmacy" and "PHARMACY" both match.
        db.FeatureFlags.Add(FeatureFlag.Create(tenantId,
            "Pharmacy",
            type == "pharmacy"));

        db.FeatureFlags.Add(FeatureFlag.Create(tenantId,
            "Electronics",
            type == "electronics"));
    }

    /// <summary>
    /// The target set matches the one used at seeding, with two exceptions. "" does not enable
    /// KitchenDisplay here, so a tenant seeded with it on loses it on first update unless its type
    /// is food-related. DailyAvailability is also absent, so this method never toggles it. Changes
    /// are only tracked and are not saved here.
    /// </summary>
    public static async Task UpdateFeaturesForVerticalAsync(ITenantDbContext db, Guid tenantId, string businessType, CancellationToken ct)
    {
        // businessType must be non-null here, since ToLowerInvariant is called on it directly.
        var type = businessType.ToLowerInvariant();

        // Load existing flags
        var existingFlags = (await db.FeatureFlags
            .Where(f => f.TenantId == tenantId)
            .ToListAsync(ct))
            .ToDictionary(f => f.FeatureName);

        var targetFlags = new Dictionary<string, bool>
        {
            ["Inventory"] = true,
            ["Printing"] = true,
            ["Procurement"] = true,
            ["KitchenDisplay"] = type is "fnb" or "restaurant" or "cafe" or "bakery",
            ["Pharmacy"] = type == "pharmacy",
            ["Electronics"] = type == "electronics",
        };

        foreach (var (flagName, shouldBeEnabled) in targetFlags)
        {
            if (existingFlags.TryGetValue(flagName, out var existingFlag))
            {
                // Only flags whose state differs are toggled, so an unchanged vertical produces no
                // updates.
                if (existingFlag.IsEnabled != shouldBeEnabled)
                {
                    existingFlag.Toggle(shouldBeEnabled);
                }
            }
            else
            {
                // Flag doesn't exist yet? Create it.
                db.FeatureFlags.Add(FeatureFlag.Create(tenantId, flagName, shouldBeEnabled));
            }
        }
    }

    /// <summary>
    /// Each group's conversion factors are relative to its base unit. For example, 250 g is 250 ×
    /// 0.001 = 0.25 kg. The count units pkg and box use factor 1, so they convert one-to-one with
    /// pcs until changed.
    /// </summary>
    private static void SeedUnitsOfMeasurement(ITenantDbContext db, Guid tenantId, DateTime now)
    {
        db.UnitsOfMeasurement.AddRange(
            new UnitOfMeasurement { Id = Guid.NewGuid(), TenantId = tenantId, Name = "kg", NameAr = "كيلوجرام", GroupName = "Weight", ConversionFactor = 1m, IsBaseUnit = true, CreatedAt = now },
            new UnitOfMeasurement { Id = Guid.NewGuid(), TenantId = tenantId, Name = "g", NameAr = "جرام", GroupName = "Weight", ConversionFactor = 0.001m, IsBaseUnit = false, CreatedAt = now },
            new UnitOfMeasurement { Id = Guid.NewGuid(), TenantId = tenantId, Name = "L", NameAr = "لتر", GroupName = "Volume", ConversionFactor = 1m, IsBaseUnit = true, CreatedAt = now },
            new UnitOfMeasurement { Id = Guid.NewGuid(), TenantId = tenantId, Name = "mL", NameAr = "مللي لتر", GroupName = "Volume", ConversionFactor = 0.001m, IsBaseUnit = false, CreatedAt = now },
            new UnitOfMeasurement { Id = Guid.NewGuid(), TenantId = tenantId, Name = "pcs", NameAr = "قطعة", GroupName = "Count", ConversionFactor = 1m, IsBaseUnit = true, CreatedAt = now },
            new UnitOfMeasurement { Id = Guid.NewGuid(), TenantId = tenantId, Name = "pkg", NameAr = "عبوة", GroupName = "Count", ConversionFactor = 1m, IsBaseUnit = false, CreatedAt = now },
            new UnitOfMeasurement { Id = Guid.NewGuid(), TenantId = tenantId, Name = "box", NameAr = "صندوق", GroupName = "Count", ConversionFactor = 1m, IsBaseUnit = false, CreatedAt = now }
        );

        // Length units — shared with the upgrader so
        // fresh and upgraded tenants get the identical set.
        db.UnitsOfMeasurement.AddRange(LengthUnitsUpgrader.NewUnits(tenantId, now));
    }

    private static void SeedDefaultPrinter(ITenantDbContext db, Guid tenantId, Guid branchId, DateTime now, string? hostId)
    {
        // Description left empty.
        var printer = Printer.Create(
            tenantId: tenantId,
            branchId: branchId,
            name: "default-receipt",
            displayNameAr: "طابعة الإيصالات",
            displayNameEn: "Receipt Printer",
            printerType: "Receipt",
            paperWidth: 80,
            hasCutter: true,
            hasCashDrawer: true,
            hostId: hostId,
            true,
            false,
            DeviceConnectionKind.None,
            "",
            PrintMode.Driver);
        db.Printers.Add(printer);
    }

    private static void SeedPrintTemplates(ITenantDbContext db, Guid tenantId, DateTime now)
    {
        // Receipt template — block-based layout for 80mm thermal printing
        var receiptTemplate = PrintTemplate.Create(
            tenantId: tenantId,
            name: "receipt-thermal-80mm",
            templateType: "Receipt",
            content: """
                {"blocks":[
                  {"id":"hdr","type":"header","order":0,"alignment":"center","fontSize":12,"fontWeight":"bold","config":{"showBusinessName":true,"showBranchName":true,"showAddress":false,"showPhone":false,"showTaxId":true}},
                  {"id":"div1","type":"divider","order":1,"config":{"style":"dashed"}},
                  {"id":"info","type":"ticket_info","order":2,"alignment":"left","fontSize":10,"fontWeight":"normal","config":{"showTicketNumber":true,"showDateTime":true,"showCashier":true,"showEntityName":true,"dateFormat":"short"}},
                  {"id":"div2","type":"divider","order":3,"config":{"style":"dashed"}},
                  {"id":"items","type":"items_table","order":4,"fontSize":10,"fontWeight":"normal","config":{"showModifiers":true,"showHeaders":true,"columns":{"name":true,"quantity":true,"unitPrice":true,"totalPrice":true}}},
                  {"id":"div3","type":"divider","order":5,"config":{"style":"dashed"}},
                  {"id":"totals","type":"totals","order":6,"alignment":"left","fontSize":10,"fontWeight":"normal","config":{"showSubtotal":true,"showCalculations":true,"highlightGrandTotal":true,"grandTotalFontSize":14}},
                  {"id":"div4","type":"divider","order":7,"config":{"style":"dashed"}},
                  {"id":"pay","type":"payments","order":8,"alignment":"left","fontSize":10,"fontWeight":"normal","config":{"showChangeAmount":true,"showTimestamp":false}},
                  {"id":"div5","type":"divider","order":9,"config":{"style":"dashed"}},
                  {"id":"footer","type":"text","order":10,"alignment":"center","fontSize":10,"fontWeight":"normal","config":{"content":"شكراً لزيارتكم","useSettingsFooter":true}}
                ]}
                """.Trim(),
            paperWidth: 80,
            isDefault: true
        );
        db.PrintTemplates.Add(receiptTemplate);

        // Kitchen ticket — simpler layout, production section focused
        var kitchenTemplate = PrintTemplate.Create(
            tenantId: tenantId,
            name: "kitchen-ticket",
            templateType: "KitchenTicket",
            content: """
                {"blocks":[
                  {"id":"title","type":"text","order":0,"alignment":"center","fontSize":14,"fontWeight":"bold","config":{"content":"** تذكرة مطبخ **"}},
                  {"id":"div1","type":"divider","order":1,"config":{"style":"solid"}},
                  {"id":"info","type":"ticket_info","order":2,"alignment":"left","fontSize":10,"fontWeight":"normal","config":{"showTicketNumber":true,"showDateTime":true,"showCashier":false,"showEntityName":true,"dateFormat":"short"}},
                  {"id":"div2","type":"divider","order":3,"config":{"style":"dashed"}},
                  {"id":"items","type":"items_table","order":4,"fontSize":12,"fontWeight":"bold","config":{"showModifiers":true,"showHeaders":false,"columns":{"name":true,"quantity":true,"unitPrice":false,"totalPrice":false}}}
                ]}
                """.Trim(),
            paperWidth: 80,
            isDefault: true
        );
        db.PrintTemplates.Add(kitchenTemplate);
    }

    /// <summary>
    /// Seeds the built-in system roles (Admin, Manager, Cashier, Viewer).
    /// Returns the Admin role ID for assigning to the tenant creator.
    /// </summary>
    private static Guid SeedRoles(ITenantDbContext db, Guid tenantId)
    {
        // The Admin id is generated up front so it can be returned and assigned to the creator's
        // profile before anything is saved.
        var adminRoleId = Guid.NewGuid();

        // Admin — full access including user/role management and updates
        db.Roles.Add(Role.Create(tenantId,
            name: "Admin", permissions: Permission.All.ToList(), isSystemRole: true, id: adminRoleId));

        // Manager — all except role/user management, updates and closing the application
        var managerPermissions = Permission.All
            .Where(p => p != "users:create"
                     && p != "users:edit"
                     && p != "users:deactivate"
                     && p != "roles:manage"
                     && p != "updates:manage"
                     && p != "pos:close_application")
            .ToList();
        db.Roles.Add(Role.Create(tenantId,
            name: "Manager", permissions: managerPermissions, isSystemRole: true));

        // Cashier — POS operations, shifts, reports, returns and customer accounts
        db.Roles.Add(Role.Create(tenantId, name: "Cashier", permissions: new List<string>
        {
            "catalog:view",
            "pos:create_ticket", "pos:move_orders",
            "pos:apply_discount", "pos:receive_payment",
            "pos:void_ticket", "pos:change_ticket_type", "pos:change_ticket_status",
            "pos:daily_quantities",
            "shift:open", "shift:close", "shift:cash_movement",
            "reports:view", "returns:create",
            "customers:view", "customers:manage",
            "customers:collect_payment", "customers:adjust_balance"
        }, isSystemRole: true));

        // Viewer — read-only access
        db.Roles.Add(Role.Create(tenantId,
            name: "Viewer", permissions: new List<string>
        {
            "catalog:view", "reports:view", "inventory:view",
            "navigation:home"
        }, isSystemRole: true));

        return adminRoleId;
    }

    private static void SeedPaymentMethods(ITenantDbContext db, Guid tenantId)
    {
        // The numbers give the display order. The wallet methods are seeded with the Electronic payment
        // type.
        db.PaymentMethods.AddRange(
            PaymentMethod.Create(tenantId, "Cash", "نقدي", 1, PaymentType.Cash),
            PaymentMethod.Create(tenantId, "Credit/Debit Card", "بطاقة ائتمان", 2, PaymentType.Electronic),
            PaymentMethod.Create(tenantId, "Vodafone Cash", "فودافون كاش", 3, PaymentType.Electronic),
            PaymentMethod.Create(tenantId, "InstaPay", "إنستاباي", 4, PaymentType.Electronic),
            PaymentMethod.Create(tenantId, "On Account", "آجل", 5, PaymentType.Credit)
        );
    }

    private static void SeedDefaultEntityType(ITenantDbContext db, Guid tenantId)
    {
        // "Available" is passed as the starting state and must match a name in StatesJson below.
        var table = EntityType.Create(tenantId, "طاولة", "Table", "Available", "wf:shared:entity:table");
        table.StatesJson = """
            [
              {"name":"Available","color":"#22C55E","icon":"","sortOrder":1},
              {"name":"Occupied","color":"#EF4444","icon":"","sortOrder":2},
              {"name":"Dirty","color":"#F59E0B","icon":"","sortOrder":3}
            ]
            """;
        db.EntityTypes.Add(table);
    }

    private static void SeedTenantSettings(ITenantDbContext db, Guid tenantId, string businessName, string baseCurrency, string defaultLanguage)
    {
        db.TenantSettings.Add(TenantSettings.Create(tenantId, businessName, baseCurrency, defaultLanguage));
    }

    // =========================================================================
    // Data backfills — named, one-shot, marked-applied.
    // =========================================================================
    //
    // Every key below is stamped as applied for a fresh tenant by MarkSeededDataBackfillsAsync.

    /// <summary>The full set of data-backfill keys a fresh tenant is stamped with as applied.</summary>
    public static readonly string[] SeededDataBackfills =
    {
        "rules.system-keys-v1",
        "rules.print-close-held-v1",
        "rules.print-close-issuance-v1",
        "status-effects.delivery-v1",
        "names.delivery-riders-v1",
        "entities.table-type-key-v1",
        "inventory.length-units-v1"
    };
}
