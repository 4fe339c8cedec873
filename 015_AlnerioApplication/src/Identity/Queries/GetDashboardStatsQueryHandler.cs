/*
 * Builds a dashboard snapshot for the current tenant: today's sales totals, the number of
 * unfinished tickets, a summary of open shifts with their combined cash balance, and the ten
 * newest audit entries shown as event keys or readable labels. Handle first gets the business-day
 * window from the calendar provider. It then runs a series of no-tracking reads, each filtered by
 * the current tenant id, and packs the results into one DashboardStatsDto. For the audit step,
 * ToActivity looks each action up in the static ActionMap and falls back to HumanizeAction when no
 * key matches. Nothing is stored between calls except the two static lookup tables.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.POS.Queries;
using Alnerio.Application.Shifts;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Shifts.Entities;
using Alnerio.Mediation;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Queries;

/// <summary>
/// Answers GetDashboardStatsQuery through the mediation pipeline; the query object itself carries
/// nothing that Handle reads.
/// </summary>
public class GetDashboardStatsQueryHandler
    : IRequestHandler<GetDashboardStatsQuery, DashboardStatsDto>
{
    /// <summary>
    /// Supplies TenantId, which every query below filters on, and an optional BranchId, which
    /// narrows only the shift lookup.
    /// </summary>
    private readonly ICurrentTenantService _tenant;
    /// <summary>
    /// Tenant database whose Tickets, Shifts, CashMovements and AuditLog sets are read here with
    /// AsNoTracking, so nothing is attached to the context.
    /// </summary>
    private readonly ITenantDbContext _db;
    /// <summary>
    /// Resolves the tenant's business calendar, which decides what "today" is and how that day maps
    /// to a UTC time range.
    /// </summary>
    private readonly IBusinessCalendarProvider _calendar;

    /// <summary>
    /// All three dependencies are injected and kept as they are; the constructor does no work of
    /// its own.
    /// </summary>
    public GetDashboardStatsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
    }

    /// <summary>
    /// Sends one sales aggregate, one ticket count, one shift list, three reads per open shift and
    /// one audit read, in that order. Each is awaited before the next starts, because one EF Core
    /// DbContext does not allow concurrent operations.
    /// </summary>
    public async Task<DashboardStatsDto> Handle(GetDashboardStatsQuery request, CancellationToken ct)
    {
        // "Today" is the current business day.
        var cal = await _calendar.GetAsync(ct);
        // The calendar's own day, which can differ from the server's UTC date, so sales follow the
        // tenant's trading day and not midnight UTC.
        var today = cal.Today();
        // Passing the same date as both start and end asks for the UTC bounds of that one business
        // day; these bounds feed the sold-tickets filter below.
        var (todayStart, todayEnd) = cal.RangeUtc(today, today);

        // One aggregate query for the two headline numbers, instead of
        // loading every ticket just for its grand total.
        var sales = await SoldTickets
            .SoldBetween(_db.Tickets.AsNoTracking()
                .Where(t => t.TenantId == _tenant.TenantId), _db, todayStart, todayEnd)
            .GroupBy(_ => 1)
            .Select(g => new { TotalSales = g.Sum(t => t.GrandTotal), TicketCount = g.Count() })
            .FirstOrDefaultAsync(ct);

        // GroupBy on the constant 1 puts all matching rows into a single group, so the database
        // returns one row with the sum and the count. When no ticket sold today there is no group,
        // FirstOrDefaultAsync yields null, and both headline values fall back to zero here.
        var totalSales = sales?.TotalSales ?? 0m;
        // Same null fallback as the total: no sold tickets means a count of 0, which also selects
        // the zero branch of the average below.
        var ticketCount = sales?.TicketCount ?? 0;
        // The zero check keeps the division from throwing when nothing sold. Example: 100.00 over
        // 3 tickets is 33.333…, which rounds to 33.33. Math.Round on a decimal uses banker's
        // rounding by default, so 0.125 becomes 0.12.
        var avgTicket = ticketCount > 0 ? Math.Round(totalSales / ticketCount, 2) : 0m;

        // Counts tickets in the New, Open or Locked states for the whole tenant, with no date
        // window and no branch filter. A ticket left open since yesterday is still counted. The
        // state names are compared as exact strings.
        var openTickets = await _db.Tickets.AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId && (t.State == "New" || t.State == "Open" || t.State == "Locked"))
            .CountAsync(ct);

        // Shift summary: the newest open shift; the cash balance sums every
        // open shift.
        var activeShifts = await _db.Shifts.AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId && s.Status == "Open"
                        && (_tenant.BranchId == null || s.BranchId == _tenant.BranchId))
            .OrderByDescending(s => s.OpenedAt)
            .ToListAsync(ct);

        // The list is ordered by OpenedAt descending, so this is the most recently opened shift.
        // When the tenant has no BranchId, shifts from every branch are in the list, and the id
        // and opening time reported are those of the newest one only.
        var activeShift = activeShifts.FirstOrDefault();
        // False when no shift is open. In that case the id and opening time below are null and the
        // cash balance stays 0.
        var shiftIsOpen = activeShift != null;
        // Null-conditional access leaves this null when no shift is open, rather than throwing.
        var shiftId = activeShift?.Id;
        // Null under the same condition as the shift id.
        var shiftOpenedAt = activeShift?.OpenedAt;

        // Accumulates across every open shift in the list, not just the newest one reported above.
        var shiftCashBalance = 0m;
        // Each iteration makes three sequential database calls, so the cost grows with the number
        // of open shifts.
        foreach (var open in activeShifts)
        {
            // Takes the open shift and the shared context and returns that shift's cash takings,
            // which are added to the drawer total below.
            var cashTaken = await Shifts.ShiftPayments.CashTakenAsync(_db, open, ct);
            // Sums only movements tagged with the exact type string "CashIn" for this shift; any
            // other type string is not counted as money in.
            var cashMovementIn = await _db.CashMovements.AsNoTracking()
                .Where(c => c.TenantId == _tenant.TenantId
                            && c.ShiftId == open.Id
                            && c.Type == "CashIn")
                .SumAsync(c => c.Amount, ct);
            // The mirror of the CashIn sum. This amount is subtracted, so CashOut amounts are
            // expected to be stored as positive numbers.
            var cashMovementOut = await _db.CashMovements.AsNoTracking()
                .Where(c => c.TenantId == _tenant.TenantId
                            && c.ShiftId == open.Id
                            && c.Type == "CashOut")
                .SumAsync(c => c.Amount, ct);
            // Expected drawer cash per shift. Example: opening 100 + taken 250 + in 20 − out 50 =
            // 320. With two open shifts, each one's own result is added to the running total.
            shiftCashBalance += open.OpeningBalance + cashTaken + cashMovementIn - cashMovementOut;
        }

        // Recent activity is the tenant's own audit trail. Known actions map to
        // event keys; everything else falls back to its name spaced out.
        var recentLogs = await _db.AuditLog.AsNoTracking()
            .Where(a => a.TenantId == _tenant.TenantId)
            .OrderByDescending(a => a.Timestamp)
            .Take(10)
            .Select(a => new { a.Action, a.Timestamp })
            .ToListAsync(ct);

        // Runs in memory over the at most ten rows already fetched, newest first. An empty audit
        // log gives an empty activity list.
        var recentActivity = recentLogs.Select(a => ToActivity(a.Action, a.Timestamp)).ToList();

        // The arguments are positional, so their order must match the DashboardStatsDto
        // constructor. Swapping two decimals, such as totalSales and avgTicket, would still
        // compile but put the wrong value in each field.
        return new DashboardStatsDto(
            totalSales,
            ticketCount,
            avgTicket,
            openTickets,
            shiftIsOpen,
            shiftId,
            shiftOpenedAt,
            shiftCashBalance,
            recentActivity);
    }

    // Commands renamed since they were recorded keep their old name in the
    // audit log, so old names stay mapped here.
    internal static readonly IReadOnlySet<string> RetiredCommands =
        new HashSet<string>(
            new[] { "SetPrinterRoutingsCommand" },
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps recorded action names to stable event keys. Lookups ignore case, so
    /// "createticketcommand" finds the same entry as "CreateTicketCommand". Entries are written
    /// with the indexer, so a repeated key, or one that differs only by case, silently replaces the
    /// earlier value instead of throwing. Different actions may share a key, as PairTerminalCommand
    /// and PairLocalTerminalCommand both give "terminal.paired". Names without the Command suffix
    /// are events the server records itself.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> ActionMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CreateTicketCommand"] = "ticket.created",
            ["CloseTicketCommand"] = "ticket.closed",
            ["VoidTicketCommand"] = "ticket.voided",
            ["DiscardEmptyTicketCommand"] = "ticket.discarded",
            ["ReopenTicketCommand"] = "ticket.reopened",
            ["ReprintReceiptCommand"] = "ticket.receipt_reprinted",
            ["AddOrderCommand"] = "ticket.item_added",
            ["RemoveOrderCommand"] = "ticket.item_removed",
            ["VoidOrderCommand"] = "ticket.item_voided",
            ["ApplyDiscountCommand"] = "ticket.discount_applied",
            ["RemoveDiscountCommand"] = "ticket.discount_removed",
            ["AddPaymentCommand"] = "payment.added",
            ["ApplyCalculationsCommand"] = "ticket.calcs_applied",
            ["MarkTicketRushCommand"] = "ticket.rushed",
            ["SetTagCommand"] = "ticket.tagged",
            ["SetOrderLineNotesCommand"] = "ticket.notes_set",
            ["LinkEntityCommand"] = "ticket.entity_linked",
            ["UnlinkEntityCommand"] = "ticket.entity_unlinked",
            ["OpenShiftCommand"] = "shift.opened",
            ["CloseShiftCommand"] = "shift.closed",
            ["CashMovementCommand"] = "shift.cash_movement",
            ["CreateProductCommand"] = "product.created",
            ["UpdateProductCommand"] = "product.updated",
            ["UpdateProductPriceCommand"] = "product.price_updated",
            ["DeactivateProductCommand"] = "product.deactivated",
            ["CreateCategoryCommand"] = "category.created",
            ["UpdateCategoryCommand"] = "category.updated",
            ["DeleteCategoryCommand"] = "category.deleted",
            ["ToggleCategoryStatusCommand"] = "category.toggled",
            ["CreateCalculationTypeCommand"] = "calculation.created",
            ["UpdateCalculationTypeCommand"] = "calculation.updated",
            ["DeleteCalculationTypeCommand"] = "calculation.deleted",
            ["ToggleCalculationTypeStatusCommand"] = "calculation.toggled",
            ["CreateInventoryItemCommand"] = "inventory.item_created",
            ["UpdateInventoryItemCommand"] = "inventory.item_updated",
            ["DeactivateInventoryItemCommand"] = "inventory.item_deactivated",
            ["ReceiveStockCommand"] = "stock.received",
            ["AdjustStockCommand"] = "stock.adjusted",
            ["RecordWasteCommand"] = "stock.waste",
            ["PostStockTransferCommand"] = "stock.transferred",
            ["ApplyReconciliationCommand"] = "stock.reconciled",
            ["SetStockLevelsCommand"] = "stock.levels_set",
            ["CreateStoreCommand"] = "store.created",
            ["UpdateStoreCommand"] = "store.updated",
            ["SetSellingStoreCommand"] = "store.selling_set",
            ["DeactivateStoreCommand"] = "store.deactivated",
            ["ReactivateStoreCommand"] = "store.reactivated",
            ["CreateUomCommand"] = "uom.created",
            ["UpdateUomCommand"] = "uom.updated",
            ["DeleteUomCommand"] = "uom.deleted",
            ["InitiateBatchRecallCommand"] = "batch.recall_started",
            ["ResolveBatchRecallCommand"] = "batch.recall_resolved",
            ["RecordDestructionCommand"] = "destruction.recorded",
            ["CreateRmaRequestCommand"] = "rma.created",
            ["UpdateRmaStatusCommand"] = "rma.status_updated",
            ["CreateUserCommand"] = "user.created",
            ["UpdateUserCommand"] = "user.updated",
            ["DeactivateUserCommand"] = "user.deactivated",
            ["ActivateUserCommand"] = "user.activated",
            ["LoginCommand"] = "user.login",
            ["LogoutCommand"] = "user.logout",
            ["RefreshTokenCommand"] = "user.token_refreshed",
            ["ChangePasswordCommand"] = "user.password_changed",
            ["CreateRoleCommand"] = "role.created",
            ["UpdateRoleCommand"] = "role.updated",
            ["DeleteRoleCommand"] = "role.deleted",
            ["CreateBranchCommand"] = "branch.created",
            ["UpdateBranchCommand"] = "branch.updated",
            ["SetBranchShiftScopeCommand"] = "branch.shift_scope_changed",
            ["DeleteBranchCommand"] = "branch.deactivated",
            ["RegisterTenantCommand"] = "tenant.registered",
            ["SelectTenantCommand"] = "tenant.selected",
            ["SwitchTenantCommand"] = "tenant.switched",
            ["UpdateTenantSettingsCommand"] = "tenant.settings_updated",
            ["CompleteTenantSetupCommand"] = "tenant.setup_completed",
            ["CreatePrinterCommand"] = "printer.created",
            ["UpdatePrinterCommand"] = "printer.updated",
            ["DeletePrinterCommand"] = "printer.deleted",
            ["CreateTemplateCommand"] = "template.created",
            ["UpdateTemplateCommand"] = "template.updated",
            ["DeleteTemplateCommand"] = "template.deleted",
            ["DuplicateTemplateCommand"] = "template.duplicated",
            ["SetDefaultTemplateCommand"] = "template.set_default",
            ["CreateKdsStationCommand"] = "kds.station_created",
            ["UpdateKdsStationCommand"] = "kds.station_updated",
            ["DeleteKdsStationCommand"] = "kds.station_deleted",
            ["SetStationRoutingCommand"] = "kds.routing_set",
            ["CreateCustomerCommand"] = "customer.created",
            ["UpdateCustomerCommand"] = "customer.updated",
            ["DeactivateCustomerCommand"] = "customer.deactivated",
            ["CollectPaymentCommand"] = "customer.payment_collected",
            ["AdjustBalanceCommand"] = "customer.balance_adjusted",
            ["LinkCustomerToTicketCommand"] = "customer.linked_to_ticket",
            ["UnlinkCustomerFromTicketCommand"] = "customer.unlinked_from_ticket",
            ["CreatePurchaseOrderCommand"] = "po.created",
            ["ApprovePurchaseOrderCommand"] = "po.approved",
            ["CancelPurchaseOrderCommand"] = "po.cancelled",
            ["ClosePurchaseOrderCommand"] = "po.closed",
            ["ReceivePurchaseOrderLineCommand"] = "po.line_received",
            ["SetPurchaseOrderStoreCommand"] = "po.store_set",
            ["CreateSupplierCommand"] = "supplier.created",
            ["UpdateSupplierCommand"] = "supplier.updated",
            ["DeactivateSupplierCommand"] = "supplier.deactivated",
            ["ActivateSupplierCommand"] = "supplier.activated",
            ["PostPurchaseInvoiceCommand"] = "purchase_invoice.posted",
            ["PaySupplierCommand"] = "supplier.paid",
            ["SetSupplierOpeningBalanceCommand"] = "supplier.opening_balance_set",
            ["AdjustSupplierBalanceCommand"] = "supplier.balance_adjusted",
            ["PostSupplierReturnCommand"] = "supplier_return.posted",
            ["SetSupplierReturnCreditNoteCommand"] = "supplier_return.credit_note_set",
            ["ReceiveSupplierRefundCommand"] = "supplier.refund_received",
            ["CreateStockCountCommand"] = "stock_count.created",
            ["AddStockCountLineCommand"] = "stock_count.line_added",
            ["SubmitStockCountCommand"] = "stock_count.submitted",
            ["ApproveStockCountCommand"] = "stock_count.approved",
            ["CancelStockCountCommand"] = "stock_count.cancelled",
            ["ApproveCustomerReturnCommand"] = "return.approved",
            ["CreateCustomerReturnCommand"] = "return.created",
            ["ProcessCustomerReturnCommand"] = "return.processed",
            ["RejectCustomerReturnCommand"] = "return.rejected",
            ["RefundPaymentCommand"] = "payment.refunded",
            ["GiftOrderCommand"] = "ticket.item_gifted",
            ["SendOrdersCommand"] = "ticket.sent_to_kitchen",
            ["SplitTicketCommand"] = "ticket.split",
            ["TransferTicketCommand"] = "ticket.transferred",
            ["DeleteEntityTypeCommand"] = "entity_type.deleted",
            ["SetPrinterRoutingsCommand"] = "printer.routings_updated",
            ["SetPrinterFallbackCommand"] = "printer.fallback_set",
            ["CreatePrintDocumentCommand"] = "print_document.created",
            ["UpdatePrintDocumentCommand"] = "print_document.updated",
            ["DeletePrintDocumentCommand"] = "print_document.deleted",
            ["SetDepartmentPrinterCommand"] = "department.printer_set",
            ["SetDepartmentUnsentQuestionCommand"] = "department.unsent_question_set",
            ["PrintTicketDocumentCommand"] = "ticket.document_printed",
            ["PrintReceiptCorrectionCommand"] = "ticket.receipt_corrected",
            ["PrintRefundSlipCommand"] = "ticket.refund_slip_printed",
            ["PrintReturnDocumentCommand"] = "ticket.return_slip_printed",
            ["ResendReceiptCommand"] = "ticket.receipt_resent",
            ["ResolveReceiptCommand"] = "ticket.receipt_resolved",
            ["SetReceiptPrintingSettingsCommand"] = "settings.receipt_printing_updated",
            ["SetTillBehaviourSettingsCommand"] = "settings.till_behaviour_updated",
            ["SetBusinessDaySettingsCommand"] = "settings.business_day_updated",
            ["MoveServerPrintersToTillCommand"] = "printer.moved_to_till",
            ["ApplyWorkflowBundleCommand"] = "workflow_bundle.applied",
            ["PairTerminalCommand"] = "terminal.paired",
            // Retired: PairLocalTerminalCommand. Rows still carrying the old name
            // must humanize, not fall through, or pairing history reads as noise.
            ["PairLocalTerminalCommand"] = "terminal.paired",
            ["UpdateTerminalCommand"] = "terminal.updated",
            ["RevokeTerminalCommand"] = "terminal.revoked",
            ["ResumePairingCommand"] = "terminal.pairing_resumed",
            ["CreateRuleCommand"] = "rule.created",
            ["UpdateRuleCommand"] = "rule.updated",
            ["ToggleRuleCommand"] = "rule.toggled",
            ["DeleteRuleCommand"] = "rule.deleted",
            ["SetRuleDepartmentsCommand"] = "rule.departments_set",
            ["RestoreSystemRuleCommand"] = "rule.restored",
            ["RestoreMissingDefaultRuleCommand"] = "rule.restored",
            ["CreateTicketStatusGroupCommand"] = "status_group.created",
            ["UpdateTicketStatusGroupCommand"] = "status_group.updated",
            ["DeleteTicketStatusGroupCommand"] = "status_group.deleted",
            ["SetTicketStatusCommand"] = "ticket.status_changed",
            ["CreateScaleBarcodeRuleCommand"] = "scale_layout.created",
            ["UpdateScaleBarcodeRuleCommand"] = "scale_layout.updated",
            ["SetScaleBarcodeRuleActiveCommand"] = "scale_layout.toggled",
            ["UpdateTicketTypeCommand"] = "ticket_type.updated",
            ["CreateTicketTypeCommand"] = "ticket_type.created",
            ["CreateDepartmentCommand"] = "department.created",
            ["UpdateDepartmentCommand"] = "department.updated",
            ["SetOpeningStockCommand"] = "opening_stock.set",
            ["BulkImportProductsCommand"] = "products.imported",
            ["UploadImportDraftCommand"] = "import.draft_uploaded",
            ["DeleteImportDraftRowCommand"] = "import.row_deleted",
            ["SetImportDraftStoreCommand"] = "import.store_changed",
            ["DeleteImportDraftCommand"] = "import.draft_deleted",
            ["CommitImportDraftCommand"] = "import.committed",
            ["ToggleFeatureCommand"] = "feature.toggled",
            ["CreatePriceListCommand"] = "price_list.created",
            ["UpdatePriceListCommand"] = "price_list.updated",
            ["DeletePriceListCommand"] = "price_list.deleted",
            ["CreateMenuCommand"] = "menu.created",
            ["UpdateMenuCommand"] = "menu.updated",
            ["DeleteMenuCommand"] = "menu.deleted",
            ["SetDepartmentPricingCommand"] = "department.pricing_set",
            ["StartTimerCommand"] = "timer.started",
            ["StopTimerCommand"] = "timer.stopped",
            ["SwitchTimerCommand"] = "timer.switched",
            ["CancelTimerCommand"] = "timer.cancelled",
            ["SetDailyAvailabilityCommand"] = "daily_availability.set",
            ["AddDailyQuantityCommand"] = "daily_availability.added",
            ["SetDailyQuantityCommand"] = "daily_availability.recounted",
            ["CloseAvailabilityDayCommand"] = "daily_availability.day_closed",
            ["ReopenAvailabilityDayCommand"] = "daily_availability.day_reopened",
            ["SetTicketDetailsCommand"] = "ticket.details_set",
            ["SetOrderLineQuantityCommand"] = "ticket.line_quantity_set",
            ["SetOrderLinePriceCommand"] = "ticket.line_price_set",
            ["RemoveLineDiscountCommand"] = "ticket.line_discount_removed",
            ["RemoveTagCommand"] = "ticket.tag_removed",
            ["CreateProductVariantCommand"] = "product.variant_created",
            ["UpdateProductVariantCommand"] = "product.variant_updated",
            ["DeleteProductVariantCommand"] = "product.variant_deleted",
            ["SetProductImageCommand"] = "product.image_set",
            ["RemoveProductImageCommand"] = "product.image_removed",
            ["CreateModifierGroupCommand"] = "modifier.group_created",
            ["UpdateModifierGroupCommand"] = "modifier.group_updated",
            ["DeleteModifierGroupCommand"] = "modifier.group_deleted",
            ["AddModifierOptionCommand"] = "modifier.option_added",
            ["UpdateModifierOptionCommand"] = "modifier.option_updated",
            ["DeleteModifierOptionCommand"] = "modifier.option_deleted",
            ["SetRecipeRemovalCommand"] = "recipe.removal_set",
            ["AddRecipeSubstituteCommand"] = "recipe.substitute_added",
            ["UpdateRecipeSubstituteCommand"] = "recipe.substitute_updated",
            ["RemoveRecipeSubstituteCommand"] = "recipe.substitute_removed",
            ["CreateOwnerAccountCommand"] = "tenant.owner_created",
            ["BackupNowCommand"] = "backup.created",
            ["GetBackupFileQuery"] = "backup.downloaded",
            ["RequestRestoreCommand"] = "backup.restore_requested",
            ["CheckForUpdatesCommand"] = "update.checked",
            ["ApplyUpdateNowCommand"] = "update.applied",
            ["ActivateDepartmentCommand"] = "department.activated",
            ["DeactivateDepartmentCommand"] = "department.deactivated",
            ["ReorderDepartmentsCommand"] = "department.reordered",
            ["SetDefaultDepartmentCommand"] = "department.default_set",
            ["DeactivateTicketTypeCommand"] = "ticket_type.deactivated",
            ["ReorderTicketTypesCommand"] = "ticket_type.reordered",
            ["SetDefaultTicketTypeCommand"] = "ticket_type.default_set",
            ["CreatePaymentMethodCommand"] = "payment_method.created",
            ["UpdatePaymentMethodCommand"] = "payment_method.updated",
            ["DeletePaymentMethodCommand"] = "payment_method.deleted",
            ["CreateTicketNumeratorCommand"] = "numerator.created",
            ["UpdateTicketNumeratorCommand"] = "numerator.updated",
            ["CreateEntityTypeCommand"] = "entity_type.created",
            ["UpdateEntityTypeCommand"] = "entity_type.updated",
            ["CreateEntityInstanceCommand"] = "entity.created",
            ["UpdateEntityInstanceCommand"] = "entity.instance_updated",
            ["MarkEntityReadyCommand"] = "entity.marked_ready",
            ["CreateEntityScreenCommand"] = "entity_screen.created",
            ["UpdateEntityScreenCommand"] = "entity_screen.updated",
            ["SetEntityScreenBackgroundCommand"] = "entity_screen.background_set",
            ["RemoveEntityScreenBackgroundCommand"] = "entity_screen.background_removed",
            ["ReactivateProductCommand"] = "product.reactivated",
            ["SetProductRecipeCommand"] = "recipe.set",
            ["BulkImportInventoryCommand"] = "inventory.items_imported",
            ["TestDeviceCommand"] = "device.tested",
            ["TriggerManualCommand"] = "rule.manual_triggered",
            ["DeleteEntityScreenCommand"] = "entity_screen.deleted",
            ["UpdateScreenItemsCommand"] = "entity_screen.items_updated",
            ["MoveTicketToDepartmentCommand"] = "ticket.moved_department",
            // ---- Bounded SYSTEM subjects ------------------------------------
            // Recorded by the server's own start-up backfills and guardians,
            // NOT by a command.
            ["StatusEffectsBackfilled"] = "system.status_effects_backfilled",
            ["StatusEffectsBackfillSkipped"] = "system.status_effects_backfill_skipped",
            ["TicketStatusFollowFailed"] = "system.ticket_status_follow_failed",
            ["ReceiptIssuanceBootStepFailed"] = "system.receipt_boot_step_failed",
            ["ReceiptCloseRuleReverted"] = "system.receipt_close_rule_reverted",
            ["DailyAvailabilityReset"] = "system.daily_availability_reset",
            ["TrialAnchorRecreated"] = "system.trial_anchor_recreated",
            ["StoreIdRepaired"] = "system.store_id_repaired",
            ["StoreIntegrityFailed"] = "system.store_integrity_failed",
            ["PaymentTenderMismatch"] = "system.payment_tender_mismatch",
            ["EntityLinkTypesStamped"] = "system.entity_link_types_stamped",
            ["KitchenRoutesCollapsed"] = "system.kitchen_routes_collapsed",
            ["SeededSamplePrintersRetired"] = "system.sample_printers_retired",
            ["SlipRoutesCollapsed"] = "system.slip_routes_collapsed",
            ["OrphanCategoryRoutesRemoved"] = "system.orphan_category_routes_removed",
            ["RiderNamesBackfilled"] = "system.rider_names_backfilled",
            ["RiderNamesBackfillSkipped"] = "system.rider_names_backfill_skipped",
            ["TableEntityTypeKeyStamped"] = "system.table_type_key_stamped",
            ["TableEntityTypeKeySkipped"] = "system.table_type_key_skipped",
        };

    /// <summary>
    /// A matched action returns its key as both the type and the label. An unmatched one gets the
    /// generic type "activity" and a label built from its name. Example: "FooBarCommand", if
    /// unmapped, becomes type "activity" with label "Foo bar". A null action makes the dictionary
    /// lookup throw ArgumentNullException.
    /// </summary>
    private static RecentActivityDto ToActivity(string action, DateTime timestamp)
    {
        // TryGetValue uses the map's case-insensitive comparer, so only names missing under every
        // casing fall through to humanizing.
        if (!ActionMap.TryGetValue(action, out var mapped))
            return new RecentActivityDto("activity", HumanizeAction(action), timestamp);

        // The key is used as the label as well, so turning it into display text is left to
        // whatever consumes the DTO.
        return new RecentActivityDto(mapped, mapped, timestamp);
    }

    // "OpenShiftCommand" -> "Open shift", for commands without an explicit label.
    private static string HumanizeAction(string action)
    {
        // The suffix check is ordinal and case-sensitive, unlike the map lookup. "Shiftcommand"
        // keeps its tail, while "ShiftCommand" becomes "Shift". The range slice drops exactly
        // seven characters.
        var name = action.EndsWith("Command", StringComparison.Ordinal)
            ? action[..^"Command".Length]
            : action;

        // Reached when the action is empty or exactly "Command". Returning early keeps spaced[0]
        // below from indexing an empty string.
        if (name.Length == 0) return "Activity";

        // Inserts a space only where a lowercase letter or digit is followed by an uppercase
        // letter. "Sync2FaCommand" gives "Sync2 Fa", while a run of capitals such as "KDSReset" is
        // left unsplit because no lowercase letter comes before the R.
        var spaced = System.Text.RegularExpressions.Regex.Replace(name, "([a-z0-9])([A-Z])", "$1 $2");
        // Capitalizes the first character and lowercases the rest with invariant culture, so the
        // result does not depend on server locale. Example: "Sync2 Fa" becomes "Sync2 fa", and an
        // unsplit "KDSReset" becomes "Kdsreset".
        return char.ToUpperInvariant(spaced[0]) + spaced[1..].ToLowerInvariant();
    }
}
