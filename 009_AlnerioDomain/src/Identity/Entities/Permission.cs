namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// String-constant permissions — following Architecture.md §9.4 (no public-API stability cost).
/// </summary>
public static class Permission
{
    public const string CatalogView = "catalog:view";
    public const string CatalogCreate = "catalog:create";
    public const string CatalogEdit = "catalog:edit";
    public const string CatalogDelete = "catalog:delete";

    // POS
    public const string PosCloseApplication = "pos:close_application";
    public const string PosCreateTicket = "pos:create_ticket";
    public const string PosVoidTicket = "pos:void_ticket";
    public const string PosVoidOrder = "pos:void_order";
    public const string PosGiftOrder = "pos:gift_order";
    public const string PosApplyDiscount = "pos:apply_discount";
    public const string PosReceivePayment = "pos:receive_payment";
    public const string PosReopenTicket = "pos:reopen_ticket";
    public const string PosMergeTickets = "pos:merge_tickets";
    public const string PosMoveOrders = "pos:move_orders";
    public const string PosChangeTicketType = "pos:change_ticket_type";
    public const string PosChangeTicketStatus = "pos:change_ticket_status";
    public const string PosChangePrice = "pos:change_price";
    public const string PosDailyQuantities = "pos:daily_quantities";

    public const string InventoryView = "inventory:view";
    public const string InventoryManage = "inventory:manage";
    public const string InventoryReceive = "inventory:receive";
    public const string InventoryAdjust = "inventory:adjust";
    public const string InventoryTransfer = "inventory:transfer";

    public const string ReportsView = "reports:view";
    public const string ReportsExport = "reports:export";

    public const string SettingsManage = "settings:manage";
    public const string TicketTypesManage = "settings:ticket_types_manage";

    // Administration
    public const string UsersManage = "users:manage";
    public const string UsersCreate = "users:create";
    public const string UsersEdit = "users:edit";
    public const string UsersDeactivate = "users:deactivate";
    public const string RolesManage = "roles:manage";
    public const string BranchesManage = "branches:manage";
    public const string EntitiesManage = "entities:manage";
    public const string UpdatesManage = "updates:manage";

    // Home (Workspace module catalog + visibility switches)
    public const string NavigationHome = "navigation:home";
    public const string ShiftOpen = "shift:open";
    public const string ShiftClose = "shift:close";
    public const string ShiftCashMovement = "shift:cash_movement";

    // KDS
    public const string KdsView = "kds:view";
    public const string KdsManage = "kds:manage";

    // Pharmacy
    public const string PharmacyView = "pharmacy:view";
    public const string PharmacyManage = "pharmacy:manage";

    // Electronics
    public const string ElectronicsView = "electronics:view";
    public const string ElectronicsManage = "electronics:manage";

    // Procurement (purchasing)
    public const string ProcurementView = "procurement:view";
    public const string ProcurementManage = "procurement:manage";
    public const string SuppliersPay = "suppliers:pay";
    public const string SuppliersAdjustBalance = "suppliers:adjust_balance";

    // Sales returns (customer-facing): taking goods back from a customer.
    public const string CustomerReturnCreate = "returns:create";

    /// <summary>
    /// Handling customer returns and replacements — the warranty/RMA returns DESK. Distinct from
    /// <see cref="CustomerReturnCreate"/>: a cashier can take a returned item off the till, but
    /// staging a warranty REPLACEMENT is a separate permission.
    /// </summary>
    public const string RmaManage = "rma:manage";

    // Customers
    public const string CustomersView = "customers:view";
    public const string CustomersManage = "customers:manage";
    public const string CustomersCollectPayment = "customers:collect_payment";
    public const string CustomersAdjustBalance = "customers:adjust_balance";

    /// <summary>ETA submission screens and indicators.</summary>
    public const string EtaView = "eta:view";

    /// <summary>Manual submit / cancel / retry of ETA documents.</summary>
    public const string EtaSubmit = "eta:submit";

    /// <summary>
    /// Complete permission catalogue, in display order.
    ///
    /// Every permission is either <b>assignable</b> — granted to employees through roles and
    /// presented in the role editor — or <b>reserved</b>. <see cref="All"/> is the union.
    /// </summary>
    public static readonly string[] All =
    {
        CatalogView, CatalogCreate, CatalogEdit, CatalogDelete,
        PosCreateTicket, PosVoidTicket, PosVoidOrder, PosGiftOrder, PosApplyDiscount,
        PosReceivePayment, PosReopenTicket, PosMergeTickets, PosMoveOrders,
        PosChangeTicketType, PosChangeTicketStatus, PosChangePrice, PosDailyQuantities,
        InventoryView, InventoryManage, InventoryReceive, InventoryAdjust, InventoryTransfer,
        ReportsView, ReportsExport,
        SettingsManage, TicketTypesManage,
        UsersManage, UsersCreate, UsersEdit, UsersDeactivate, RolesManage,
        BranchesManage, EntitiesManage, UpdatesManage, NavigationHome, PosCloseApplication,
        ShiftOpen, ShiftClose, ShiftCashMovement, KdsView, KdsManage,
        PharmacyView, PharmacyManage, ElectronicsView, ElectronicsManage,
        ProcurementView, ProcurementManage, SuppliersPay, SuppliersAdjustBalance, CustomerReturnCreate, RmaManage,
        CustomersView, CustomersManage, CustomersCollectPayment, CustomersAdjustBalance,
        EtaView, EtaSubmit
    };

    /// <summary>
    /// Permissions kept in the catalogue but not offered for assignment.
    /// <para>Kept in the catalogue so holders already on file still validate; excluded from the
    /// role editor.</para>
    /// </summary>
    public static readonly string[] Reserved =
    {
        PosMergeTickets, EtaView, EtaSubmit, ElectronicsManage
    };

    /// <summary>
    /// The permissions an employee can be GRANTED, in display order — <see cref="All"/> minus
    /// <see cref="Reserved"/>.
    /// <para>Derived, not maintained: a permission added to <see cref="All"/> reaches every
    /// catalogue automatically.</para>
    /// </summary>
    public static readonly string[] Assignable = All.Except(Reserved).ToArray();
}
