using System.Linq;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Printing.Entities;

/// <summary>
/// What a print document prints.
///
/// `wholeTicket` prints the ticket itself; `newLines` prints exactly the
/// lines one printing answered. A newLines document's print history is
/// kept per line, not per ticket, so a later edit can be caught missing
/// from it.
/// </summary>
public static class PrintDocumentModes
{
    /// <summary>The ticket.</summary>
    public const string WholeTicket = "WholeTicket";

    /// <summary>O(changes) — the lines one printing answered.</summary>
    public const string NewLines = "NewLines";

    /// <summary>Valid values; the wire value is stable.</summary>
    public static readonly IReadOnlyList<string> All = [WholeTicket, NewLines];
}

/// <summary>
/// Where one of a print document's copies is sent.
///
/// - `terminalPrinter`: the printer of the terminal that asked, resolved
///   at send time. A fast-food counter printer is a terminal printer, so
///   this behaves exactly like printing today.
/// - `departmentPrinter`: only when the model is "department printers
///   only"; one job per target department, still gated by once-per-sale.
/// - `printer`: the named printer (the dedicated customer receipt
///   printer, or a station the document addresses in any model).
/// </summary>
public static class PrintDestinations
{
    /// <summary>The printer of the terminal that asked, resolved at send.</summary>
    public const string TerminalPrinter = "TerminalPrinter";

    /// <summary>One target department's printer, resolved at send time.</summary>
    public const string DepartmentPrinter = "DepartmentPrinter";

    /// <summary>The named printer on the target; the only destination that needs one.</summary>
    public const string Printer = "Printer";

    /// <summary>Valid values; the wire value is stable.</summary>
    public static readonly IReadOnlyList<string> All = [TerminalPrinter, DepartmentPrinter, Printer];
}

/// <summary>
/// The bootstrap keys with a fixed meaning.
///
/// These three are how code names its own documents; they are not a
/// runtime enum — an operator names a document, and a key that already
/// exists is taken over rather than duplicated (r-006).
/// </summary>
public static class PrintDocumentBootstrapKeys
{
    /// <summary>The original system's per-department kitchen slip.</summary>
    public const string KitchenSlip = "kitchen-slip";
    /// <summary>The customer's receipt.</summary>
    public const string CustomerReceipt = "customer-receipt";
    /// <summary>Prints on the sending terminal only, for a ticket that is going no further.</summary>
    public const string SendSlip = "send-slip";

    /// <summary>The three keys, in the order bootstrap establishes them.</summary>
    public static readonly IReadOnlyList<string> All = [CustomerReceipt, KitchenSlip, SendSlip];
}

/// <summary>
/// A configurable way of printing.
///
/// A document says what is printed; it has targets saying on which
/// printer and through which layout. When the customer pays and when a
/// slip is fired for a send are the document's once-per-sale handles on
/// bootstrap documents — an operator's document fires only from its
/// explicit "Print now" (no automatic time exists). A printed document
/// is history — deactivated instead, so it can be retired. The manual
/// re-print picks a non-once document.
/// </summary>
public class PrintDocument : Entity, ITenantScoped
{
    /// <summary>Display-name length limit.</summary>
    public const int MaxNameLength = 100;
    /// <summary>Upper bound on a document's targets.</summary>
    public const int MaxTargets = 200;

    /// <summary>Tenant owning this record.</summary>
    public Guid TenantId { get; set; }

    /// <summary>Display name, 1–100 characters. Not identity on a document bootstrap created: that is its key.</summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// `wholeTicket` or `newLines`; stored as text — the persistence
    /// convention for small flags and the client's exhaustive mapping.
    /// </summary>
    public string Mode { get; private set; } = PrintDocumentModes.WholeTicket;

    /// <summary>
    /// Bootstrap documents only: the key the bootstrap looks rows up by, so
    /// an operator's rename cannot make it forget a document it owns.
    /// </summary>
    public string? BootstrapKey { get; private set; }

    /// <summary>An inactive document still exists — a printed document is history.</summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// `true` for a document that only ever prints once for a sale. A
    /// kitchen slip is `false` — cooking may be cancelled and asked for
    /// again; what was already delivered stays delivered.
    /// </summary>
    public bool OncePerSale { get; private set; } = true;

    /// <summary>Creation timestamp.</summary>
    public DateTime CreatedAt { get; private set; }
    /// <summary>Last edit, or <c>null</c> if never edited.</summary>
    public DateTime? ModifiedAt { get; private set; }

    private readonly List<PrintDocumentTarget> _targets = [];

    /// <summary>Resulting print-document targets.</summary>
    public IReadOnlyList<PrintDocumentTarget> Targets => _targets.AsReadOnly();

    private PrintDocument() { }
    private PrintDocument(Guid id) : base(id) { }

    /// <summary>Creates a print document.</summary>
    /// <param name="tenantId">Server-selected tenant identity.</param>
    /// <param name="name">Display name, not identity on a bootstrap document.</param>
    /// <param name="mode">A <see cref="PrintDocumentModes"/> value.</param>
    /// <param name="bootstrapKey">Server key for one bootstrap document, null for an operator's own.</param>
    /// <param name="id">Preserved id when the sync layer recreated a known document, null for a fresh one.</param>
    /// <returns>The new document; bootstrap documents must choose <c>oncePerSale</c> from their meaning rather than the default.</returns>
    public static PrintDocument Create(
        Guid tenantId,
        string name,
        string mode,
        string? bootstrapKey = null,
        Guid? id = null)
    {
        // A known id is kept so that a recreated document keeps its identity; otherwise the base
        // Entity constructor supplies the id.
        var document = id is { } known ? new PrintDocument(known) : new PrintDocument();
        document.TenantId = tenantId;
        document.Name = ValidName(name);
        document.Mode = ValidMode(mode);
        // The bootstrap key is not validated against PrintDocumentBootstrapKeys, and OncePerSale
        // keeps its default of true, so a bootstrap document must call SetOncePerSale afterwards
        // if it is not once-per-sale.
        document.BootstrapKey = bootstrapKey;
        // CreatedAt comes from the UTC clock here, not from the caller, so a recreated document
        // gets a new creation time even though it keeps its id.
        document.CreatedAt = DateTime.UtcNow;
        return document;
    }

    /// <summary>Renames the document.</summary>
    /// <param name="name">New name, validated.</param>
    public void Rename(string name)
    {
        Name = ValidName(name);
        Touch();
    }

    /// <summary>Changes the printed mode.</summary>
    /// <param name="mode">A <see cref="PrintDocumentModes"/> value.</param>
    public void ChangeMode(string mode)
    {
        Mode = ValidMode(mode);
        Touch();
    }

    /// <summary>Sets whether the document prints once per sale.</summary>
    public void SetOncePerSale(bool oncePerSale)
    {
        // Setting the same value returns early, so ModifiedAt does not change when nothing
        // changed.
        if (OncePerSale == oncePerSale) return;

        OncePerSale = oncePerSale;
        Touch();
    }

    /// <summary>Marks the document active or disabled.</summary>
    public void SetActive(bool active)
    {
        // Unlike SetOncePerSale, this always touches, so ModifiedAt moves even when the active
        // state is unchanged.
        IsActive = active;
        Touch();
    }

    /// <summary>Replaces the document's targets in the sent order.</summary>
    /// <param name="targets">New target set; duplicate destinations are rejected.</param>
    public void ReplaceTargets(IEnumerable<PrintDocumentTarget> targets)
    {
        // The sequence is materialised once, so it is enumerated a single time even if the caller
        // passed a lazy query.
        var ordered = targets.ToList();
        // The count is checked before any state changes, so a rejected list leaves the old targets
        // intact.
        if (ordered.Count > MaxTargets)
            throw new DomainException(ErrorCodes.PrintDocumentTargetInvalid,
                $"A document has at most {MaxTargets} targets.");

        // A target's identity is what it prints: one printer, one layout,
        // one scope. Two targets with the same identity would print the
        // same lines twice on the same printer, which is never wanted.
        var seen = new HashSet<(string, Guid?, Guid?, Guid?, Guid?, Guid?)>();
        foreach (var target in ordered)
        {
            // Copies and SortOrder are not part of the key. Two targets that differ only in copy
            // count therefore still count as duplicates.
            if (!seen.Add((target.Destination, target.PrinterId, target.CategoryId,
                target.DepartmentId, target.TicketTypeId, target.TemplateId)))
            {
                throw new DomainException(ErrorCodes.PrintDocumentDuplicateTarget,
                    "Two targets of this document print the same lines on the same printer.");
            }
        }

        // Clearing happens only after both checks have passed, which makes the replacement
        // all-or-nothing: a throw above leaves _targets as it was.
        _targets.Clear();
        var sortOrder = 0;
        foreach (var target in ordered)
        {
            // SortOrder follows the caller's order starting at 0. For example, three targets get
            // the orders 0, 1 and 2.
            target.AttachTo(this, sortOrder++);
            _targets.Add(target);
        }
        Touch();
    }

    private void Touch() => ModifiedAt = DateTime.UtcNow;

    private static string ValidName(string name)
    {
        // A null name becomes empty and is rejected, and surrounding whitespace is dropped before
        // the length check. For example, "  Bar  " is stored as "Bar" (3 characters).
        var trimmed = (name ?? string.Empty).Trim();
        // A name that is all whitespace trims to length 0 and is rejected. The length limit
        // applies after trimming, so 101 trimmed characters fail.
        if (trimmed.Length is 0 || trimmed.Length > MaxNameLength)
            throw new DomainException(ErrorCodes.PrintDocumentTargetInvalid,
                "A document needs a name of 1–100 characters.");
        return trimmed;
    }

    private static string ValidMode(string mode)
    {
        // The match is exact and case-sensitive: "wholeTicket" fails, while "WholeTicket" passes.
        if (!PrintDocumentModes.All.Contains(mode))
            throw new DomainException(ErrorCodes.PrintDocumentModeInvalid,
                "Unknown print document mode.");
        return mode;
    }
}

/// <summary>
/// One destination a document prints to.
///
/// A target is *what* is printed (kind + scope) and *where* (destination
/// + printer), not which printer a terminal draws — that used to be the
/// printer router. The scope columns union the original system's two
/// authorings:
///
/// - a target with no category, department, or ticket type is
///   `allProducts`;
/// - a <i>department printer</i> target with a department and a kitchen
///   template is `wholeDepartment`;
/// - one target per selected category/department/ticket type is
///   `separateByCategory` / `separateByDepartment` /
///   `separateByTicketType`.
///
/// `printer` takes the logical printer's id here (as `stationId` once
/// did), not the Epson server's printer name — the name's existing
/// meaning in code is the server's own abstraction, and the Dart copy of
/// the columns renames it to `stationId` to keep that surface from
/// overloading.
/// </summary>
public class PrintDocumentTarget : Entity, ITenantScoped
{
    /// <summary>Upper bound on a target's copy count.</summary>
    public const int MaxCopies = 10;

    /// <summary>Tenant owning this record.</summary>
    public Guid TenantId { get; set; }

    /// <summary>Owning print document, set when the target is attached.</summary>
    public Guid DocumentId { get; private set; }

    /// <summary>0-based position. Carried explicitly, the same convention as a product's kitchen printers even though the order usually matters here.</summary>
    public int SortOrder { get; private set; }

    /// <summary>
    /// Where this target's copies are drawn from; defaults to the printer
    /// of the terminal that asked. One target with N destinations replaces
    /// "N targets, duplicated".
    /// </summary>
    public string Destination { get; private set; } = PrintDestinations.TerminalPrinter;

    /// <summary>
    /// Required when <see cref="Destination"/> is <c>Printer</c>; null when
    /// it is <c>TerminalPrinter</c>, which the sending terminal resolves at
    /// send time. Was <c>stationId</c> on a <c>ticketPrintRoute</c>.
    /// </summary>
    public Guid? PrinterId { get; private set; }

    /// <summary>
    /// The layout this target draws; null on a customer-facing target
    /// whose drawn layout is the receipt template rather than a bootstrap
    /// kitchen/send template. Was <c>templateId</c>.
    /// </summary>
    public Guid? TemplateId { get; private set; }

    /// <summary>Was <c>copies</c>; 1–10. The manual re-print's count existed for exactly this.</summary>
    public int Copies { get; private set; } = 1;

    /// <summary>
    /// A customer-print docket names nothing — one per (sale, document)
    /// is the whole idempotency unit. A kitchen/send target names what it
    /// draws and which product typing the running sale must have: a sale
    /// the customer asks to split off (or any other retyping) carries a
    /// new key, so its kitchen slips print separately rather than
    /// colliding with the parent's.
    /// </summary>
    public Guid? CategoryId { get; private set; }
    /// <summary>See <see cref="CategoryId"/>.</summary>
    public Guid? DepartmentId { get; private set; }
    /// <summary>See <see cref="CategoryId"/>.</summary>
    public Guid? TicketTypeId { get; private set; }

    /// <summary>Creation timestamp.</summary>
    public DateTime CreatedAt { get; private set; }

    private PrintDocumentTarget() { }
    private PrintDocumentTarget(Guid id) : base(id) { }

    /// <summary>Creates a document target, validating its printer/scope combination.</summary>
    /// <param name="tenantId">Server-selected tenant identity.</param>
    /// <param name="destination">A <see cref="PrintDestinations"/> value.</param>
    /// <param name="printerId">Required exactly when <paramref name="destination"/> is <c>Printer</c>.</param>
    /// <param name="templateId">The bootstrap template this target draws, null for the receipt layout itself.</param>
    /// <param name="copies">1–<see cref="MaxCopies"/>.</param>
    /// <param name="categoryId">Set together with <paramref name="departmentId"/> and <paramref name="ticketTypeId"/> to select by scope; all three null means every scope.</param>
    /// <param name="departmentId">Set for a department target or to select by department.</param>
    /// <param name="ticketTypeId">Set to select by ticket type.</param>
    /// <param name="id">Preserved id when the sync layer recreated a known target, null for a fresh one.</param>
    /// <returns>The new, unattached target; <see cref="PrintDocument.ReplaceTargets"/> assigns its document and order.</returns>
    public static PrintDocumentTarget Create(
        Guid tenantId,
        string destination,
        Guid? printerId = null,
        Guid? templateId = null,
        int copies = 1,
        Guid? categoryId = null,
        Guid? departmentId = null,
        Guid? ticketTypeId = null,
        Guid? id = null)
    {
        // The destination must be exactly one of the three constant strings, and the check is
        // case-sensitive.
        if (!PrintDestinations.All.Contains(destination))
            throw new DomainException(ErrorCodes.PrintDocumentTargetInvalid,
                "Unknown print destination.");

        // The two printer checks together mean a printerId is present if and only if the
        // destination is Printer.
        if (destination is PrintDestinations.Printer && printerId is null)
            throw new DomainException(ErrorCodes.PrintDocumentTargetInvalid,
                "A printer target names its printer.");
        if (destination is not PrintDestinations.Printer && printerId is not null)
            throw new DomainException(ErrorCodes.PrintDocumentTargetInvalid,
                "Only a printer target names a printer.");

        // The copy count must be from 1 to 10. Both 0 and 11 are rejected.
        if (copies is < 1 or > MaxCopies)
            throw new DomainException(ErrorCodes.PrintDocumentTargetInvalid,
                $"Copies are 1–{MaxCopies}.");

        // A customer-print document names no category. The sellers who
        // printed it were gone, and one sale takes products from several
        // sellers, so a departmentPrinter copy's department printer has
        // to be reachable from the scope columns rather than from a
        // seller.

        var target = id is { } known ? new PrintDocumentTarget(known) : new PrintDocumentTarget();
        // The scope columns are stored as given; no combination of category, department and ticket
        // type is rejected here.
        target.TenantId = tenantId;
        target.Destination = destination;
        target.PrinterId = printerId;
        target.TemplateId = templateId;
        target.Copies = copies;
        target.CategoryId = categoryId;
        target.DepartmentId = departmentId;
        target.TicketTypeId = ticketTypeId;
        target.CreatedAt = DateTime.UtcNow;
        return target;
    }

    /// <summary>
    /// "Whole department" on a department's printer: the kitchen layout
    /// with no scope — that printer is dedicated to the department.
    /// </summary>
    public void ServeWholeDepartment(Guid kitchenTemplateId)
    {
        // Only a DepartmentPrinter target that already has a department qualifies. Any other
        // target throws before any field is changed.
        if (Destination is not PrintDestinations.DepartmentPrinter || DepartmentId is null)
            throw new DomainException(ErrorCodes.PrintDocumentTargetInvalid,
                "Only a department-printer target of one department serves it whole.");

        // Clearing the category and ticket type while keeping DepartmentId turns this into the
        // unscoped whole-department form. ModifiedAt is not touched and no duplicate check runs
        // again.
        CategoryId = null;
        TicketTypeId = null;
        TemplateId = kitchenTemplateId;
    }

    /// <summary>
    /// This is called only by PrintDocument.ReplaceTargets, which supplies the owning document id
    /// and a 0-based position.
    /// </summary>
    internal void AttachTo(PrintDocument document, int sortOrder)
    {
        DocumentId = document.Id;
        SortOrder = sortOrder;
    }
}
