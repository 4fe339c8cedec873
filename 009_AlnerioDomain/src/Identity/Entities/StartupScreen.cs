namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// A surface a profile may start on. A screen whose <see cref="RequiredFeature"/> is not
/// enabled for the tenant is never offered, because an empty destination is worse than the
/// restaurant home.
/// </summary>
public sealed record StartupScreenDefinition(
    string Key,
    string Route,
    string? RequiredPermission,
    string? RequiredFeature = null);

/// <summary>
/// The startup screens a profile can be given.
/// <para>
/// Keys are persisted and rendered against the route table, so this is a closed set validated
/// at write time.
/// </para>
/// </summary>
public static class StartupScreen
{
    public const string Dashboard = "dashboard";
    public const string Pos = "pos";
    public const string Orders = "orders";
    public const string Kds = "kds";
    public const string Inventory = "inventory";
    public const string Catalog = "catalog";
    public const string Reports = "reports";
    public const string Customers = "customers";
    public const string Financials = "financials";
    public const string Pharmacy = "pharmacy";
    public const string Electronics = "electronics";
    public const string Home = "home";

    /// <summary>
    /// Order matters to FirstOrDefault only if keys repeat; each key appears once. Dashboard,
    /// Reports and Financials share ReportsView, and Pos and Orders share PosCreateTicket.
    /// </summary>
    public static readonly IReadOnlyList<StartupScreenDefinition> All = new[]
    {
        new StartupScreenDefinition(Dashboard, "/dashboard", Permission.ReportsView),
        new StartupScreenDefinition(Pos, "/pos", Permission.PosCreateTicket),
        new StartupScreenDefinition(Orders, "/orders", Permission.PosCreateTicket),
        new StartupScreenDefinition(Kds, "/kds", Permission.KdsView, "KitchenDisplay"),
        new StartupScreenDefinition(Inventory, "/inventory", Permission.InventoryView, "Inventory"),
        new StartupScreenDefinition(Catalog, "/catalog", Permission.CatalogView),
        new StartupScreenDefinition(Reports, "/reports", Permission.ReportsView),
        new StartupScreenDefinition(Customers, "/customers", Permission.CustomersView),
        new StartupScreenDefinition(Financials, "/financials", Permission.ReportsView),
        new StartupScreenDefinition(Pharmacy, "/pharmacy", Permission.PharmacyView, "Pharmacy"),
        new StartupScreenDefinition(Electronics, "/electronics", Permission.ElectronicsView, "Electronics"),
        new StartupScreenDefinition(Home, "/home", Permission.NavigationHome),
    };

    /// <summary>
    /// Blank or null keys return null without scanning. Matching is case-insensitive, so "POS"
    /// finds the "pos" entry; the first match in All wins.
    /// </summary>
    public static StartupScreenDefinition? Find(string? key) =>
        string.IsNullOrWhiteSpace(key) ? null : All.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a holder of <paramref name="permissions"/> may start on the screen.</summary>
    public static bool IsAuthorized(string? key, IReadOnlyCollection<string> permissions)
    {
        // An unknown key is never authorized, so a stale or misspelled stored key cannot grant a
        // start screen.
        var screen = Find(key);
        if (screen is null)
            return false;
        // A null RequiredPermission admits everyone, and a "*" entry in the holder's set acts as a
        // wildcard for every screen. RequiredFeature is not checked here.
        return screen.RequiredPermission is null
            || permissions.Contains("*")
            || permissions.Contains(screen.RequiredPermission);
    }
}
