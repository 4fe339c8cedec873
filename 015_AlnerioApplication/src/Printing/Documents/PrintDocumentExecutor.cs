using Microsoft.EntityFrameworkCore;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Application.Printing.Interfaces;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Printing.Entities;

using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// The one place a print document runs — shared by the automatic paths and the manual reprint.
/// Everything that decides what to print and where goes through the same
/// <see cref="PrintDocumentPlanner"/>; this class only decides whether and when to act.
/// </summary>
/// <remarks>
/// Nothing here throws past <see cref="ExecuteAsync"/>: a fire-and-forget caller cannot await,
/// and the origin operation's result is already committed. A failure is logged and reported in the
/// outcome instead.
/// </remarks>
public sealed class PrintDocumentExecutor
{
    private readonly ITenantDbContext _db;
    private readonly IPrintNotificationService _printNotificationService;
    private readonly IDeviceHostRegistry _hosts;
    private readonly ILogger _logger;

    public PrintDocumentExecutor(
        ITenantDbContext db,
        IPrintNotificationService printNotificationService,
        IDeviceHostRegistry hosts,
        ILogger logger)
    {
        _db = db;
        _printNotificationService = printNotificationService;
        _hosts = hosts;
        _logger = logger;
    }

    // ——— Entry point ———

    /// <summary>
    /// Runs a print document and returns what it did. Any failure is caught, logged and reported
    /// as a <see cref="PrintDocumentStatus.Ran"/> outcome carrying a <see cref="PrintDocumentProblemKind.Failed"/>
    /// — never rethrown.
    /// </summary>
    public async Task<PrintDocumentOutcome> ExecuteAsync(PrintDocumentRequest request, CancellationToken ct)
    {
        try
        {
            return await RunAsync(request, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Print document {DocumentId}/{BootstrapKey} failed for ticket {TicketId}",
                request.DocumentId, request.BootstrapKey, request.TicketId);

            return new PrintDocumentOutcome(
                PrintDocumentStatus.Ran,
                Mode: null,
                DocumentName: null,
                Jobs: [],
                Problems: [new PrintDocumentProblem(PrintDocumentProblemKind.Failed,
                    TargetId: null, Printer: null, Detail: ex.Message)]);
        }
    }

    private async Task<PrintDocumentOutcome> RunAsync(PrintDocumentRequest request, CancellationToken ct)
    {
        var tenantId = request.TenantId;

        // ——— Feature gate ———
        // Disabled means "do not print AND do not block" — callers do not distinguish this from success.
        var printingEnabled = await _db.FeatureFlags
            .AsNoTracking()
            .Where(f => f.TenantId == tenantId && f.FeatureName == "Printing")
            .Select(f => f.IsEnabled)
            .FirstOrDefaultAsync(ct);

        // A tenant with no "Printing" flag row reads as false, so printing is off unless it is
        // explicitly enabled.
        if (!printingEnabled)
        {
            _logger.LogDebug("Printing feature disabled for tenant {TenantId}, skipping print for ticket {TicketId}",
                tenantId, request.TicketId);
            return PrintDocumentOutcome.Of(PrintDocumentStatus.PrintingDisabled);
        }

        var document = await LoadDocumentAsync(request, ct);

        if (document is null)
        {
            _logger.LogWarning(
                "Print document {DocumentId}/{BootstrapKey} not found or inactive; ticket {TicketId} not printed",
                request.DocumentId, request.BootstrapKey, request.TicketId);
            return PrintDocumentOutcome.Of(PrintDocumentStatus.DocumentNotFound);
        }

        // Only whole-ticket documents are narrowed; a NewLines document keeps its routing even
        // when one copy on this till is asked for.
        if (request.OneCopyOnThisTill && document.Mode == "WholeTicket")
            document = OneCopyOnThisTill(document);

        // Any mode other than "NewLines" is treated as whole-ticket, including unknown values.
        return document.Mode == "NewLines"
            ? await RunNewLinesAsync(request, document, ct)
            : await RunWholeTicketAsync(request, document, ct);
    }

    // ——— Document loading ———

    /// <summary>
    /// Narrows a whole-ticket document to its first target and gives it the terminal printer.
    /// The terminal wants exactly one copy; the routing rows describe the back of house.
    /// </summary>
    internal static PrintDocument OneCopyOnThisTill(PrintDocument document)
    {
        // Targets are ordered by SortOrder so "first" is stable; with no targets the template id
        // is null and the terminal printer uses no template.
        var firstTarget = document.Targets.OrderBy(t => t.SortOrder).Select(t => t.TemplateId).FirstOrDefault();

        // A new document is built so the loaded one is not changed; the Id is kept so jobs still
        // reference the stored document.
        var copy = PrintDocument.Create(document.TenantId, document.Name, document.Mode, document.BootstrapKey, document.Id);
        copy.ReplaceTargets(new[] { PrintDocumentTarget.Create(document.TenantId, "TerminalPrinter", templateId: firstTarget) });

        return copy;
    }

    /// <summary>
    /// Loads the requested document. When the request names the built-in customer receipt key and
    /// this tenant has no stored document for it, a default document is built in memory and returned
    /// without being saved. An inactive document is not returned.
    /// </summary>
    internal async Task<PrintDocument?> LoadDocumentAsync(PrintDocumentRequest request, CancellationToken ct)
    {
        var documents = _db.PrintDocuments
            .AsNoTracking()
            .Include(d => d.Targets)
            .Where(d => d.TenantId == request.TenantId && d.IsActive);

        // An explicit DocumentId wins outright: no bootstrap-key lookup and no built-in fallback,
        // so a missing or inactive id yields null.
        if (request.DocumentId is { } id)
            return await documents.FirstOrDefaultAsync(d => d.Id == id, ct);

        var key = request.BootstrapKey;
        if (key is null)
            return null;

        // This lookup deliberately drops the IsActive filter: a stored but inactive document under
        // the key must hide the built-in fallback, not let it take over.
        var stored = await _db.PrintDocuments
            .AsNoTracking()
            .Include(d => d.Targets)
            .FirstOrDefaultAsync(d => d.TenantId == request.TenantId && d.BootstrapKey == key, ct);
        if (stored is not null)
            return stored.IsActive ? stored : null;

        // Only the customer receipt has a built-in default; any other unknown key means nothing is
        // printed.
        if (key != "customer-receipt")
            return null;

        // Guid.Empty marks the document as unsaved; Enqueue then stores no document id and
        // DocumentName returns null, so this id must stay empty.
        var fallback = PrintDocument.Create(request.TenantId, "customer-receipt", "WholeTicket", "customer-receipt", Guid.Empty);
        fallback.ReplaceTargets(new[] { PrintDocumentTarget.Create(request.TenantId, "TerminalPrinter") });

        return fallback;
    }

    // ——— WholeTicket mode ———

    /// <summary>
    /// Prints a whole ticket (guest receipt and the like): one receipt payload built from the complete
    /// ticket, sent to whichever printer each planned job points at. There is no routing and no
    /// "what changed" decision. A fresh customer receipt opens the first cash drawer it reaches.
    /// </summary>
    private async Task<PrintDocumentOutcome> RunWholeTicketAsync(
        PrintDocumentRequest request, PrintDocument document, CancellationToken ct)
    {
        var tenantId = request.TenantId;

        var ticket = await _db.Tickets
            .AsNoTracking()
            .AsSplitQuery()
            .Include(t => t.OrderLines).ThenInclude(o => o.Modifiers)
            .Include(t => t.OrderLines).ThenInclude(o => o.RecipeCustomizations)
            .Include(t => t.Payments)
            .Include(t => t.Calculations)
            .Include(t => t.EntityLinks)
            .Include(t => t.Tags)
            .FirstOrDefaultAsync(t => t.Id == request.TicketId, ct);

        if (ticket is null)
        {
            _logger.LogWarning("Ticket {TicketId} not found, skipping print", request.TicketId);
            return PrintDocumentOutcome.Of(PrintDocumentStatus.TicketNotFound);
        }

        // The same resolution the kitchen path uses: a target names a printer, and the plan
        // says how many copies each printer gets.
        var plan = await new PrintDocumentPlanner(_db, _hosts, _logger).PlanAsync(document, new PrintPlanInput(
            tenantId,
            ticket.BranchId,
            ticket.DepartmentId,
            ticket.TicketTypeId,
            request.TerminalId,
            ticket.OrderLines
                .Where(PrintDocumentPlanner.GatesWholeTicket)
                .Select(l => new PrintPlanLine(l.Id, l.ProductId))
                .ToList(),
            TicketId: ticket.Id), ct);

        var jobCount = plan.Jobs.Sum(j => j.Copies);

        // Nothing has been enqueued yet, so a plan above the caller's limit can still be turned back.
        if (request.ConfirmAboveJobs is { } limit && jobCount > limit)
        {
            return new PrintDocumentOutcome(PrintDocumentStatus.NeedsConfirmation,
                document.Mode, DocumentName(document), [], []) { PlannedJobs = jobCount };
        }

        var jobs = new List<PrintJob>();
        var problems = plan.Problems.ToList();

        var typeInfo = plan.TicketType;
        string? receiptJson = null;
        string? drawerJson = null;
        Shared? shared = null;

        var isVoid = ticket.State == "Voided";
        var isSettled = ticket.State is "Paid" or "Closed";
        // A pre-bill is an on-demand print of an open ticket; an on-demand print of a paid or
        // closed ticket counts as a copy instead. A voided ticket is never marked a copy.
        var isPreBill = request.OnDemand && !isVoid && !isSettled;
        var isCopy = !isVoid && (request.IsCopy || (request.OnDemand && isSettled));

        // Only a fresh customer receipt opens the drawer, and only once per execution.
        var opensDrawerOnce = !request.IsCopy && !request.OnDemand && !isVoid && document.BootstrapKey == "customer-receipt";
        var drawerOpened = false;

        foreach (var target in plan.Jobs)
        {
            // Each target fails on its own: an exception becomes a problem for that target and the
            // loop continues, keeping jobs already staged for other targets.
            try
            {
                var printer = target.Printer;

                // Branding, names and the receipt payload are loaded lazily on the first target
                // and reused, so an empty plan does no lookups.
                shared ??= await SharedAsync(tenantId, ticket.BranchId, ticket.DepartmentId, request.TerminalId, ct);

                if (receiptJson is null)
                {
                    var cashierName = await _db.UserProfiles
                        .AsNoTracking()
                        .Where(u => u.Id == request.UserId)
                        .Select(u => u.FullName)
                        .FirstOrDefaultAsync(ct);

                    var lots = await Alnerio.Application.Printing.Services.ReceiptLots.LoadAsync(_db, ticket, ct);

                    string BuildReceipt(bool opensDrawer) => Alnerio.Application.Printing.Services.PrintService.BuildReceiptDataJson(
                        ticket, shared!.Branding.BusinessName, shared.Branding.BranchName, shared.Branding.BranchAddress,
                        shared.Branding.BranchPhone, shared.Branding.TaxId,
                        cashierName,
                        typeInfo?.NameAr, typeInfo?.NameEn, typeInfo?.Code, typeInfo?.Color,
                        shared.Branding.ReceiptFooter, shared.Branding.LogoUrl, isCopy, lots,
                        shared.Names with { DocumentName = DocumentName(document) },
                        isPreBill, isVoid, opensDrawer);

                    receiptJson = BuildReceipt(false);
                    if (opensDrawerOnce)
                        drawerJson = BuildReceipt(true);
                }

                // MovedFrom excludes jobs moved from another printer, so the drawer opens only on
                // a printer the plan chose directly. drawerOpened makes it once per execution:
                // with two drawer printers only the first in plan order opens.
                var opensDrawer = opensDrawerOnce && !drawerOpened && printer.HasCashDrawer && target.MovedFrom is null;
                if (opensDrawer)
                    drawerOpened = true;

                for (var copy = 1; copy <= target.Copies; copy++)
                {
                    // Only copy 1 carries the drawer-opening payload; copies 2..n use the plain
                    // receipt, so three copies open the drawer once.
                    var dataJson = (opensDrawer && copy == 1 ? drawerJson : receiptJson)!;

                    var job = Enqueue(tenantId, ticket.BranchId, printer, target.Template, ticket.Id, dataJson,
                        target.Priority, request, document, copy, target.HostId, movedFrom: target.MovedFrom?.Id,
                        opensDrawer: opensDrawer && copy == 1);
                    jobs.Add(job);

                    // Unlike the NewLines path this calls the push for every printer;
                    // PushToLegacyAgentAsync itself skips server and terminal hosts.
                    await PushToLegacyAgentAsync(job, printer, target.Template, dataJson, ct);
                }

                // The job stays queued; the problem only tells the caller the print host is not
                // connected yet.
                if (target.HostAway)
                {
                    problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.HostOffline,
                        target.FirstTarget.Id, printer, "print host not connected, receipt queued"));
                }

                _logger.LogInformation(
                    "Created {Copies} {Document} job(s) on {PrinterId} for ticket {TicketId}",
                    target.Copies, document.Name, printer.Id, ticket.Id);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Target {TargetId} of print document {Document} failed for ticket {TicketId}",
                    target.FirstTarget.Id, document.Name, ticket.Id);
                problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.Failed,
                    target.FirstTarget.Id, Printer: null, ex.Message));
            }
        }

        return new PrintDocumentOutcome(PrintDocumentStatus.Ran, document.Mode, DocumentName(document), jobs, problems);
    }

    // ——— NewLines mode ———

    /// <summary>
    /// Prints only the lines named by the request, routed per line: each line goes to the printer
    /// its route points at, with the department and ticket type as fallbacks.
    ///
    /// A line that no target serves produces no job and no problem — that is the "print my department"
    /// case, and it is the normal outcome rather than an error.
    /// </summary>
    private async Task<PrintDocumentOutcome> RunNewLinesAsync(
        PrintDocumentRequest request, PrintDocument document, CancellationToken ct)
    {
        var tenantId = request.TenantId;

        // Duplicates are removed first; otherwise ToDictionary below would throw on a repeated
        // line id.
        var sentIds = request.SentLineIds?.Distinct().ToList() ?? new List<Guid>();
        if (sentIds.Count == 0)
        {
            return new PrintDocumentOutcome(PrintDocumentStatus.Ran, document.Mode, DocumentName(document), [], []);
        }

        var ticket = await _db.Tickets
            .AsNoTracking()
            .Where(t => t.Id == request.TicketId)
            .Select(t => new { t.TicketNumber, t.DisplayNumber, t.CreatedAt, t.Currency, t.Subtotal, t.BranchId, t.DepartmentId, t.TicketTypeId })
            .FirstOrDefaultAsync(ct);

        if (ticket is null)
        {
            _logger.LogWarning("Ticket {TicketId} vanished before kitchen print; skipping", request.TicketId);
            return PrintDocumentOutcome.Of(PrintDocumentStatus.TicketNotFound);
        }

        // The sent lines, in the order the request lists them — the send order is what makes the
        // printed sequence match what the waiter sent.
        var lines = await _db.OrderLines
            .Include(l => l.Modifiers)
            .Include(l => l.RecipeCustomizations)
            .Where(l => l.TicketId == request.TicketId && sentIds.Contains(l.Id))
            .ToListAsync(ct);

        var sendOrder = sentIds
            .Select((id, i) => (id, i))
            .ToDictionary(p => p.id, p => p.i);
        // Every loaded line came from sentIds, so the lookup cannot miss; ids not found on this
        // ticket just drop out.
        lines = lines.OrderBy(l => sendOrder[l.Id]).ToList();

        // All requested ids may belong to another ticket or be gone, leaving nothing to print;
        // that is a normal empty run.
        if (lines.Count == 0)
        {
            return new PrintDocumentOutcome(PrintDocumentStatus.Ran, document.Mode, DocumentName(document), [], []);
        }

        var plan = await new PrintDocumentPlanner(_db, _hosts, _logger).PlanAsync(
            document, new PrintPlanInput(
                tenantId, ticket.BranchId, ticket.DepartmentId, ticket.TicketTypeId,
                request.TerminalId,
                lines
                    .Select(l => new PrintPlanLine(l.Id, l.ProductId))
                    .ToList(),
                TicketId: request.TicketId), ct);

        var problems = plan.Problems.ToList();
        if (plan.Jobs.Count == 0)
        {
            _logger.LogDebug("No lines resolved to a routed printer on ticket {TicketId}", request.TicketId);
            return new PrintDocumentOutcome(PrintDocumentStatus.Ran, document.Mode, DocumentName(document), [], problems);
        }

        var lineById = lines.ToDictionary(l => l.Id);

        // Loaded once and shared across the document's jobs.
        var shared = await SharedAsync(tenantId, ticket.BranchId, ticket.DepartmentId, request.TerminalId, ct);
        var names = shared.Names with { DocumentName = DocumentName(document) };

        // The ticket's first entity link — a table, a delivery order and the like — names it on the printout.
        var ticketEntity = await _db.TicketEntityLinks
            .AsNoTracking()
            .Where(e => e.TicketId == request.TicketId)
            .Select(e => new { e.EntityTypeName, e.EntityName })
            .FirstOrDefaultAsync(ct);

        // Loaded only when a receipt-style target needs it.
        List<TicketCalculation>? orderedCalculations = null;

        var jobs = new List<PrintJob>();

        foreach (var target in plan.Jobs)
        {
            // A kitchen void prints only to kitchen targets; receipt-style targets are skipped
            // without a problem.
            if (request.KitchenVoid && target.Kind != NewLinesKind.Kitchen)
                continue;

            try
            {
                // The plan was built from these same lines, so every routed id is expected in
                // lineById.
                var routedLines = target.LineIds.Select(id => lineById[id]).ToList();

                string dataJson;
                if (target.Kind == NewLinesKind.Kitchen)
                {
                    dataJson = Alnerio.Application.Printing.Services.PrintService.BuildKitchenTicketDataJson(
                        ticket.TicketNumber, ticket.CreatedAt, routedLines,
                        ticketEntity?.EntityTypeName, ticketEntity?.EntityName, ticket.DisplayNumber,
                        request.TicketId, ticket.DepartmentId,
                        names, request.KitchenVoid);
                }
                else
                {
                    // Calculations are loaded at most once, on the first receipt-style target;
                    // kitchen-only documents never query them.
                    orderedCalculations ??= await _db.TicketCalculations
                        .AsNoTracking()
                        .Where(c => c.TicketId == request.TicketId)
                        .ToListAsync(ct);

                    dataJson = Alnerio.Application.Printing.Services.PrintService.BuildRoutedReceiptDataJson(
                        ticket.TicketNumber, ticket.CreatedAt, routedLines,
                        ticketEntity?.EntityTypeName, ticketEntity?.EntityName, ticket.DisplayNumber,
                        request.TicketId, ticket.Currency, shared.Branding,
                        ticket.Subtotal, orderedCalculations, ticket.DepartmentId, names,
                        target.TemplateNamed);
                }

                var printer = target.Printer;

                for (var copy = 1; copy <= target.Copies; copy++)
                {
                    var job = Enqueue(tenantId, ticket.BranchId, printer, target.Template, request.TicketId, dataJson,
                        target.Priority, request, document, copy, target.HostId, movedFrom: target.MovedFrom?.Id);
                    jobs.Add(job);

                    // No dispatch pipeline will reach a printer owned by the legacy agent — push directly.
                    if (!printer.ScopedToServer)
                        await PushToLegacyAgentAsync(job, printer, target.Template, dataJson, ct);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Print document {Document} failed on printer {PrinterId} for ticket {TicketId}",
                    document.Name, target.Printer.Id, request.TicketId);
                problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.Failed,
                    target.FirstTarget.Id, target.Printer, ex.Message));
            }
        }

        _logger.LogInformation("Enqueued {Count} routed print job(s) for ticket {TicketId} across {PrinterCount} printer(s)",
            jobs.Count, request.TicketId, plan.Jobs.Select(d => d.Printer.Id).Distinct().Count());

        return new PrintDocumentOutcome(PrintDocumentStatus.Ran, document.Mode, DocumentName(document), jobs, problems);
    }

    // ——— Helpers ———

    /// <summary>
    /// Whether a target serves a ticket, by its department and ticket type.
    /// A target with no department or ticket type serves everything.
    /// </summary>
    internal static bool ServesTicket(PrintDocumentTarget target, Guid? departmentId, Guid ticketTypeId) =>
        (target.DepartmentId is null || target.DepartmentId == departmentId)
        && (target.TicketTypeId is null || target.TicketTypeId == ticketTypeId);

    /// <summary>The branch-wide halves of a receipt, loaded once per execution.</summary>
    internal sealed record Shared(
        Alnerio.Application.Printing.Services.ReceiptBranding Branding,
        Alnerio.Application.Printing.Services.PrintPayloadNames Names);

    /// <summary>
    /// Loads the payload's branch branding and names the department and the terminal
    /// this execution runs for.
    /// </summary>
    internal async Task<Shared> SharedAsync(
        Guid tenantId, Guid branchId, Guid? departmentId, Guid? terminalId, CancellationToken ct)
    {
        var branding = await Alnerio.Application.Printing.Services.ReceiptBranding.LoadAsync(_db, tenantId, branchId, ct);

        var department = departmentId is { } dept
            ? await _db.Departments.AsNoTracking()
                .Where(d => d.Id == dept)
                .Select(d => new { d.NameAr, d.NameEn })
                .FirstOrDefaultAsync(ct)
            : null;

        var terminal = terminalId is { } tid
            ? await _db.Terminals.AsNoTracking()
                .Where(t => t.Id == tid)
                .Select(t => (string?)t.Name)
                .FirstOrDefaultAsync(ct)
            : null;

        // The last name, the document name, is left null here; callers fill it per document with a
        // "with" copy.
        return new Shared(branding, new Alnerio.Application.Printing.Services.PrintPayloadNames(department?.NameAr, department?.NameEn, terminal, null));
    }

    /// <summary>Stages one print job; nothing is sent until <see cref="ITenantDbContext.SaveChangesAsync"/>.</summary>
    internal Alnerio.Domain.Printing.Entities.PrintJob Enqueue(
        Guid tenantId, Guid branchId,
        Alnerio.Domain.Printing.Entities.Printer printer,
        Alnerio.Domain.Printing.Entities.PrintTemplate? template,
        Guid ticketId,
        string dataJson,
        int priority,
        PrintDocumentRequest request,
        PrintDocument document,
        int copy,
        string hostId,
        Guid? movedFrom = null,
        Guid? issuanceId = null,
        int? dispatchGeneration = null,
        bool opensDrawer = false)
    {
        var job = Alnerio.Domain.Printing.Entities.PrintJob.Create(
            tenantId, branchId, printer.Id, template?.Id,
            ticketId: ticketId, terminalId: DeviceHostIds.ForPrinter(hostId), status: "Queued",
            dataJson: dataJson, priority: priority, createdByUserId: request.UserId,
            originTerminalId: request.TerminalId, documentId: document.Id == Guid.Empty ? null : document.Id, copyNumber: copy,
            movedFromPrinterId: movedFrom, issuanceId: issuanceId, dispatchGeneration: dispatchGeneration,
            opensDrawer: opensDrawer);
        // The job is only added to the context; saving is left to the caller, so a failed save
        // drops every job from this execution.
        _db.PrintJobs.Add(job);
        return job;
    }

    /// <summary>
    /// Pushes one job to its printer's legacy agent — but only when the printer is owned by an
    /// agent host rather than the server or a terminal. A failed push leaves the job queued for
    /// the agent's own poll.
    /// </summary>
    internal async Task PushToLegacyAgentAsync(
        Alnerio.Domain.Printing.Entities.PrintJob job, Alnerio.Domain.Printing.Entities.Printer printer,
        Alnerio.Domain.Printing.Entities.PrintTemplate? template, string dataJson, CancellationToken ct)
    {
        // No host, the server host, or a terminal host means another path delivers the job, so no
        // push is made.
        if (string.IsNullOrEmpty(printer.HostId)
            || DeviceHostIds.ForPrinter(printer.HostId) == "server"
            || DeviceHostIds.IsTerminal(printer.HostId, out _))
            return;

        try
        {
            var message = new PrintJobMessage(
                job.Id, template?.Content ?? string.Empty, dataJson,
                printer.Name, printer.PaperWidth, printer.HasCutter, printer.HasCashDrawer);

            await _printNotificationService.SendPrintJobAsync(job.TenantId, printer.HostId, message, ct);

            // Status and SentAt change only after the send returns; they reach the database on the
            // caller's save.
            job.Status = "Sent";
            job.SentAt = DateTime.UtcNow;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Failed to push print job {PrintJobId} to host {HostId}, job will remain queued for polling",
                job.Id, printer.HostId);
        }
    }

    /// <summary>An unsaved default document carries no name into the payload.</summary>
    internal static string? DocumentName(PrintDocument document) =>
        document.Id == Guid.Empty ? null : document.Name;
}
