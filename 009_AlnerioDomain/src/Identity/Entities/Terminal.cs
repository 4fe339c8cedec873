namespace Alnerio.Domain.Identity.Entities;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

/// <summary>
/// A registered till/device. One row per till, belonging to a branch of the tenant.
/// </summary>
public class Terminal : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public string Name { get; private set; } = string.Empty;
    public Guid BranchId { get; private set; }
    public Guid? BoundPrinterId { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? LastSeenAt { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>This till always uses the full screen.</summary>
    public bool ForceFullscreen { get; private set; }

    public void SetForceFullscreen(bool value) => ForceFullscreen = value;

    /// <summary>
    /// The till whose drawer this one opens and reports on. Null = own drawer.
    /// When set, this till is drawer-less and shares that drawer's session.
    /// </summary>
    public Guid? DrawerTerminalId { get; private set; }

    /// <summary>
    /// Whether this till has its own cash drawer. A till without one uses the drawer of the
    /// till named by <see cref="DrawerTerminalId"/>.
    /// </summary>
    public bool HasDrawer { get; private set; } = true;

    /// <summary>
    /// Last-reported app version. Written by the terminal itself on startup (and on
    /// each update), so an update that didn't take is visible here rather than only
    /// as a silent non-update on the till.
    /// </summary>
    public string? AppVersion { get; private set; }

    /// <summary>
    /// The till's role: a cash till or a print host (see <see cref="TerminalKinds"/>).
    /// </summary>
    public string Kind { get; private set; } = TerminalKinds.CashTill;

    private Terminal() { }
    private Terminal(Guid id) : base(id) { }

    /// <summary>
    /// Registers a new till. Caller is responsible for tenant/permission checks.
    /// </summary>
    public static Terminal Create(
        Guid tenantId, Guid branchId, string name, Guid? boundPrinterId, Guid? id = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("TERMINAL_NAME_REQUIRED", "Terminal name is required.");

        // A caller-supplied id is kept as is; otherwise the parameterless constructor is used and
        // the id is whatever the Entity base assigns.
        var terminal = id is { } known ? new Terminal(known) : new Terminal();
        terminal.TenantId = tenantId;
        terminal.BranchId = branchId;
        // The name is trimmed before it is stored, so "  Till 1 " is kept as "Till 1".
        terminal.Name = name.Trim();
        terminal.BoundPrinterId = boundPrinterId;
        terminal.CreatedAt = DateTime.UtcNow;
        // A new till counts as seen at the moment it is registered, so LastSeenAt is never null
        // straight after Create.
        terminal.LastSeenAt = DateTime.UtcNow;
        terminal.IsActive = true;
        return terminal;
    }

    public void Touch() => LastSeenAt = DateTime.UtcNow;

    public const int MaxAppVersionLength = 48;

    /// <summary>
    /// Records the app version the terminal is actually running. This is diagnostic,
    /// not an access control — a till always joins its own tenant by design, so the
    /// version has no business being trusted or enforced here.
    /// </summary>
    public void ReportVersion(string appVersion)
    {
        // Reject what we can't store rather than truncate: a silently half-read version
        // would be a wrong answer to "is this till actually on the new build?"
        if (string.IsNullOrWhiteSpace(appVersion) || appVersion.Length > MaxAppVersionLength)
            throw new DomainException(
                "TERMINAL_VERSION_INVALID",
                $"Terminal version must be non-empty and at most {MaxAppVersionLength} characters.");

        // The version string is stored exactly as sent, untrimmed; the length check above counts
        // any surrounding spaces.
        AppVersion = appVersion;
        // A version report also counts as a sign of life, so LastSeenAt moves forward along with
        // it.
        Touch();
    }

    public void BindPrinter(Guid? printerId) => BoundPrinterId = printerId;

    public void SetDrawer(bool hasDrawer, Guid? drawerTerminalId)
    {
        // Only a drawer-less till must name a source till, and that till must not be itself. This
        // checks neither that the named till exists nor that it is in the same branch.
        if (!hasDrawer && (drawerTerminalId is null || drawerTerminalId == Guid.Empty || drawerTerminalId == Id))
            throw new DomainException(
                "TERMINAL_DRAWER_INVALID",
                "A till without a drawer must name another till of its branch whose drawer it uses.");

        HasDrawer = hasDrawer;
        // A till that has its own drawer never keeps a stale link, so the id passed in is ignored
        // when hasDrawer is true.
        DrawerTerminalId = hasDrawer ? null : drawerTerminalId;
    }

    public void ChangeKind(string kind)
    {
        if (!TerminalKinds.All.Contains(kind))
            throw new DomainException("TERMINAL_KIND_INVALID", "A till is a cash till or a print host.");

        Kind = kind;

        // A print host never has a drawer, and no link to another till's drawer is kept either.
        if (kind == TerminalKinds.PrintHost)
        {
            HasDrawer = false;
            DrawerTerminalId = null;
        }
        else if (!HasDrawer && DrawerTerminalId is null)
            HasDrawer = true;
    }

    public void Rename(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("TERMINAL_NAME_REQUIRED", "Terminal name is required.");
        Name = name.Trim();
    }

    public void Deactivate() => IsActive = false;
}

/// <summary>The two roles a registered till plays.</summary>
public static class TerminalKinds
{
    public const string CashTill = "CashTill";
    public const string PrintHost = "PrintHost";
    /// <summary>
    /// The kind check in ChangeKind compares case-sensitively against this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [CashTill, PrintHost];
}
