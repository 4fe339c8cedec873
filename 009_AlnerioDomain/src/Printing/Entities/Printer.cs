using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Devices.Common;
using Alnerio.Domain.Printing.Enums;
using Alnerio.Domain.Printing.Issuance;
using Alnerio.Printing.Transport;

namespace Alnerio.Domain.Printing.Entities;

/// <summary>
/// A printer is one row per installation. Create performs no validation, so the name, type, width
/// and connection are stored as given.
/// </summary>
public class Printer : Entity, ITenantScoped, IPhysicalDevice
{
    public Guid TenantId { get; set; }

    public Guid BranchId { get; private set; }

    // A printer is a physical installation, but it lives in one row: the
    // settings sync protocol (r-020) gives nothing back over the WebSocket
    // and the offline backup holds no report-only data, both of which a
    // machine-identity table would have required. It never syncs and never
    // leaves this machine (`CompanionExcludedTables`).
    public string Name { get; private set; } = string.Empty;
    /// <summary>The Arabic recognisable name.</summary>
    public string DisplayNameAr { get; private set; } = string.Empty;
    /// <summary>The English recognisable name.</summary>
    public string DisplayNameEn { get; private set; } = string.Empty;

    /// <summary>The recognisable name this printer shows, whatever form it was given in.</summary>
    public string ShownName => ShownNameOf(DisplayNameAr, DisplayNameEn, Name);

    /// <summary>
    /// The one rule for naming a printer, kept where the domain names it
    /// so the authoring and remote surfaces ask it rather than writing
    /// their own — six copies of this fallback are how the remote name
    /// went missing entirely. Arabic first, then English, then the
    /// install name.
    /// </summary>
    public static string ShownNameOf(string displayNameAr, string displayNameEn, string name) =>
        !string.IsNullOrWhiteSpace(displayNameAr) ? displayNameAr.Trim()
            : !string.IsNullOrWhiteSpace(displayNameEn) ? displayNameEn.Trim()
            : name?.Trim() ?? string.Empty;
    /// <summary>
    /// This is free text with no validation; the inline values are the only ones named.
    /// </summary>
    public string PrinterType { get; private set; } = string.Empty; // receipt, kitchen
    /// <summary>
    /// The paper width defaults to 80, but neither Create nor UpdateConfig checks that it is 58 or
    /// 80.
    /// </summary>
    public int PaperWidth { get; private set; } = 80; // 58 or 80
    public bool HasCutter { get; private set; }
    public bool HasCashDrawer { get; private set; }

    /// <summary>
    /// When the drawer kick is sent. `CashSales`: only a sale that collects
    /// cash opens it. `EverySale`: every sale. Other-currency cash is cash,
    /// and this migration's sales are single-currency, so there is no
    /// middle setting to choose between.
    /// </summary>
    public string DrawerKickPolicy { get; private set; } = DrawerKickPolicies.CashSales;

    public string? HostId { get; private set; }

    public bool IsDefault { get; private set; }

    /// <summary>
    /// Where a job goes when this printer cannot take it — assigned, not hosted,
    /// or not on the device it is bound to.
    ///
    /// The terminal that sent a job is the one place in this tenant that always
    /// knows how to reach the dedicated receipt printer, because that printer is
    /// the one assigned to the till (`PrinterRoutingService.CustomerReceiptPrinter`).
    /// Before this, a job printed by a till's own receipt slip had no route at
    /// all, and the avoided preparation printing of a department's job was
    /// replanned back to the sending terminal's kitchen printer.
    ///
    /// Nullable, and resolved only when a job names it: a printer's dispatch
    /// never follows it, so the printers that write it cycle through the table
    /// in either order.
    /// </summary>
    public Guid? FallbackPrinterId { get; private set; }

    public bool IsActive { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? ModifiedAt { get; private set; }

    public bool ScopedToServer { get; private set; }
    public DeviceConnectionKind ConnectionKind { get; private set; }
    public string ConnectionTarget { get; private set; } = string.Empty;

    /// <summary>
    /// How a print job gets from a host to this printer.
    ///
    /// `DeviceServer` presents the printer as a Windows printer named
    /// <see cref="Name"/>, which `PlainPrintService` already sends raw ESC/POS
    /// to — it generates its own command stream, so a paper cut, a drawer
    /// pulse, and a wide-paper magnification are all within reach of it.
    ///
    /// `WindowsDriver` hands the slip to the Windows spooler instead: the
    /// spooler owns the printer while it exists, so nothing of this program
    /// reaches it directly, and the paper formatting and the customer logo
    /// are the driver's to do. `HasCutter` and `HasCashDrawer` are then
    /// advisory — the configuration screen shows what the printer reports,
    /// `effectivePrinterCapabilities` says so explicitly, and a kitchen slip
    /// is what the printer prints regardless. A fast-food slip's bold and
    /// wide-character emphasis is decided at the point where the slip is made
    /// out — `PrintIssuanceLayoutMapper` — so whether it arrives is not a
    /// question about this printer's driver.
    /// </summary>
    public PrintMode PrintMode { get; private set; } = PrintMode.Driver;

    private Printer() { }
    private Printer(Guid id) : base(id) { }

    public static Printer Create(Guid tenantId, Guid branchId, string name,
        string displayNameAr, string displayNameEn,
        string printerType, int paperWidth, bool hasCutter, bool hasCashDrawer,
        string? hostId = null, bool isDefault = false, bool scopedToServer = false,
        DeviceConnectionKind connectionKind = default,
        string connectionTarget = "",
        PrintMode printMode = PrintMode.Driver,
        Guid? id = null)
    {
        // A known id is kept so that a recreated printer keeps its identity. Every new printer
        // starts active.
        var printer = id.HasValue ? new Printer(id.Value) : new Printer();
        printer.TenantId = tenantId;
        printer.BranchId = branchId;
        printer.Name = name;
        printer.DisplayNameAr = displayNameAr;
        printer.DisplayNameEn = displayNameEn;
        printer.PrinterType = printerType;
        printer.PaperWidth = paperWidth;
        printer.HasCutter = hasCutter;
        printer.HasCashDrawer = hasCashDrawer;
        printer.HostId = hostId;
        printer.IsDefault = isDefault;
        printer.IsActive = true;
        printer.ScopedToServer = scopedToServer;
        printer.ConnectionKind = connectionKind;
        printer.ConnectionTarget = connectionTarget;
        printer.PrintMode = printMode;
        printer.CreatedAt = DateTime.UtcNow;
        return printer;
    }

    /// <summary>
    /// UpdateConfig does not change the connection fields, the default flag or the fallback
    /// printer; each of those has its own setter.
    /// </summary>
    public void UpdateConfig(string name, string displayNameAr, string displayNameEn,
        string printerType, int paperWidth, bool hasCutter, bool hasCashDrawer, string? hostId, bool isActive,
        PrintMode printMode)
    {
        Name = name;
        DisplayNameAr = displayNameAr;
        DisplayNameEn = displayNameEn;
        PrinterType = printerType;
        PaperWidth = paperWidth;
        HasCutter = hasCutter;
        HasCashDrawer = hasCashDrawer;
        HostId = hostId;
        IsActive = isActive;
        PrintMode = printMode;
        ModifiedAt = DateTime.UtcNow;
    }

    public void ConfigureConnection(
        bool scopedToServer,
        DeviceConnectionKind connectionKind,
        string connectionTarget,
        string? hostId)
    {
        ScopedToServer = scopedToServer;
        ConnectionKind = connectionKind;
        // A null target is stored as an empty string, so ConnectionTarget is never null after this
        // method.
        ConnectionTarget = connectionTarget ?? string.Empty;
        // A server-scoped printer never keeps a host, so any hostId passed along with
        // scopedToServer true is discarded.
        HostId = scopedToServer ? null : hostId;
        ModifiedAt = DateTime.UtcNow;
    }

    public void SetDefault(bool isDefault)
    {
        if (IsDefault == isDefault) return;
        IsDefault = isDefault;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>When the drawer kick is sent — a fixed set, validated.</summary>
    public void SetDrawerKickPolicy(string policy)
    {
        // Validation runs before the same-value check, so an invalid policy always throws, even
        // when nothing would change.
        if (!DrawerKickPolicies.IsValid(policy))
            throw new DomainException(
                ErrorCodes.PrinterDrawerPolicyInvalid,
                "The drawer policy is CashSales or EverySale.");
        if (DrawerKickPolicy == policy) return;
        DrawerKickPolicy = policy;
        ModifiedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        ModifiedAt = DateTime.UtcNow;
    }

    public void SetFallback(Guid? fallbackPrinterId)
    {
        // No check stops a fallback pointing at the printer itself or at a missing printer; only
        // an unchanged value is skipped.
        if (FallbackPrinterId == fallbackPrinterId) return;
        FallbackPrinterId = fallbackPrinterId;
        ModifiedAt = DateTime.UtcNow;
    }
}
