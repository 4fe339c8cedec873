using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Printing.Routing;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Printing;
using Alnerio.Domain.Printing.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Documents;

/// <summary>
/// Turns print-document targets into concrete planned jobs. A document is one
/// print; a job is one send to one printer with one template.
/// </summary>
public sealed class PrintDocumentPlanner
{
    private readonly ITenantDbContext _db;
    private readonly IDeviceHostRegistry? _hosts;
    private readonly ILogger _logger;

    /// <summary>Loaded at most once, on the first printer that needs the discovered-printer check.</summary>
    private PrinterUsability.DiscoveredTargets? _discovered;

    public PrintDocumentPlanner(ITenantDbContext db, IDeviceHostRegistry? hosts, ILogger logger)
    {
        _db = db;
        _hosts = hosts;
        _logger = logger;
    }

    /// <summary>
    /// One line gates the whole ticket in whole-ticket mode: a voided or
    /// cancelled line is sent for deletion, and a receipt that still lists it
    /// tells the guest a lie.
    /// </summary>
    public static bool GatesWholeTicket(OrderLine line) => line.State is not ("Voided" or "Cancelled");

    /// <summary>
    /// Any mode other than "NewLines", including null, is planned as a whole ticket.
    /// </summary>
    public Task<PrintPlan> PlanAsync(PrintDocument document, PrintPlanInput input, CancellationToken ct) =>
        document.Mode == "NewLines"
            ? PlanNewLinesAsync(document, input, ct)
            : PlanWholeTicketAsync(document, input, ct);

    // ---------------------------------------------------------------
    // whole-ticket: every id in the input is a line of this ticket
    // ---------------------------------------------------------------

    private async Task<PrintPlan> PlanWholeTicketAsync(PrintDocument document, PrintPlanInput input, CancellationToken ct)
    {
        var tenantId = input.TenantId;
        var jobs = new List<PlannedPrintJob>();
        var problems = new List<PrintDocumentProblem>();
        var skips = new List<PrintPlanSkip>();

        PrintPlanTicketType? ticketType = null;
        bool ticketTypeLoaded = false;

        var categories = await CategoriesAsync(input.Lines, ct);
        var ticketLineIds = input.Lines.Select(l => l.Id).ToList();

        foreach (var target in document.Targets.OrderBy(t => t.SortOrder))
        {
            try
            {
                if (!PrintDocumentExecutor.ServesTicket(target, input.DepartmentId, input.TicketTypeId))
                {
                    skips.Add(new PrintPlanSkip(target.Id, PrintPlanSkipReason.TicketFiltered));
                    continue;
                }

                // A target bound to a category prints the whole ticket, but only
                // when the ticket holds a line of that category.
                if (target.CategoryId is { } category &&
                    !input.Lines.Any(l => categories.GetValueOrDefault(l.Id) == category))
                {
                    skips.Add(new PrintPlanSkip(target.Id, PrintPlanSkipReason.NoMatchingLines));
                    continue;
                }

                var resolved = await ResolvePrinterAsync(target, input, kitchenKind: false, ct);
                if (resolved.Printer is null)
                {
                    // An explicit Printer target's reason is already in the skip record. The
                    // problem entry is only added for till and department targets.
                    if (target.Destination != "Printer")
                        problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.NoPrinter, target.Id, null, "no active receipt printer"));
                    skips.Add(new PrintPlanSkip(target.Id, resolved.Skip ?? PrintPlanSkipReason.NoPrinter, target.PrinterId, resolved.SkippedName));
                    continue;
                }

                var (printer, movedFrom) = await FallbackAsync(resolved.Printer, input.BranchId, tenantId, ct);
                if (movedFrom is not null)
                    problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.MovedToFallback, target.Id, printer, movedFrom.ShownName));

                // The ticket type is read at most once per plan, and only when a target reaches
                // this point. A missing ticket type stays null and is not looked up again.
                if (!ticketTypeLoaded)
                {
                    ticketType = await _db.TicketTypes.AsNoTracking()
                        .Where(tt => tt.Id == input.TicketTypeId)
                        .Select(tt => new PrintPlanTicketType(tt.NameAr, tt.NameEn, tt.Code, tt.Color, tt.DefaultPrintTemplateId))
                        .FirstOrDefaultAsync(ct);
                    ticketTypeLoaded = true;
                }

                var named = await NamedTemplateAsync(target, tenantId, ct);
                var template = named
                    ?? await WholeTicketTemplateAsync(tenantId, ticketType?.DefaultPrintTemplateId, ct);
                if (template is null)
                {
                    _logger.LogWarning(
                        "No receipt template (type-specific or default) for tenant {TenantId}; the document {Document} prints nothing on {PrinterId} for ticket {TicketId}",
                        tenantId, document.Name, printer.Id, input.TicketId);
                    problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.NoTemplate, target.Id, printer, "no receipt template"));
                    skips.Add(new PrintPlanSkip(target.Id, PrintPlanSkipReason.NoTemplate, printer.Id, printer.Name));
                    continue;
                }

                // Whole-ticket jobs carry every line of the ticket and no kind.
                jobs.Add(new PlannedPrintJob(target, printer, movedFrom, template, Kind: null, ticketLineIds, resolved.Source,
                    HostAway: IsAwayTill(printer, tenantId), false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex,
                    "Target {TargetId} of print document {Document} failed for ticket {TicketId}",
                    target.Id, document.Name, input.TicketId);
                problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.Failed, target.Id, null, ex.Message));
                skips.Add(new PrintPlanSkip(target.Id, PrintPlanSkipReason.Failed));
            }
        }

        return new PrintPlan(jobs, problems, skips, ticketType, Usability: _discovered);
    }

    // ---------------------------------------------------------------
    // new lines: the lines of the update, grouped by resolved printer
    // ---------------------------------------------------------------

    private async Task<PrintPlan> PlanNewLinesAsync(PrintDocument document, PrintPlanInput input, CancellationToken ct)
    {
        var tenantId = input.TenantId;
        var jobs = new List<PlannedPrintJob>();
        var problems = new List<PrintDocumentProblem>();
        var skips = new List<PrintPlanSkip>();

        // With no lines there is nothing to group, so the plan is returned before any query and
        // carries no ticket type.
        if (input.Lines.Count == 0)
            return new PrintPlan(jobs, problems, skips, null, Usability: _discovered);

        // The store's own send order, so a slip lists the lines in the order
        // they were given and not in the order a dictionary gave the keys.
        var sendOrder = input.Lines
            .Select((l, i) => (l.Id, i))
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.First().i);

        // One query for the product categories, for a target bound to a category.
        var categories = await CategoriesAsync(input.Lines, ct);

        var destinations = new List<Destination>();

        // The till's printer resolves once for the document: every
        // TerminalPrinter target lands on the same printer.
        Resolved? slipChain = null;

        foreach (var target in document.Targets.OrderBy(t => t.SortOrder))
        {
            try
            {
                if (!PrintDocumentExecutor.ServesTicket(target, input.DepartmentId, input.TicketTypeId))
                {
                    skips.Add(new PrintPlanSkip(target.Id, PrintPlanSkipReason.TicketFiltered));
                    continue;
                }

                // The lines this slip answers for are the lines of this update,
                // or those of them that belong to the target's category.
                List<Guid> lines;
                if (target.CategoryId is { } category)
                {
                    lines = input.Lines
                        .Where(l => categories.GetValueOrDefault(l.Id) == category)
                        .Select(l => l.Id)
                        .ToList();
                }
                else
                {
                    lines = input.Lines.Select(l => l.Id).ToList();
                }

                // A category target with no matching lines in this update is skipped rather than
                // printing an empty slip.
                if (lines.Count == 0)
                {
                    skips.Add(new PrintPlanSkip(target.Id, PrintPlanSkipReason.NoMatchingLines));
                    continue;
                }

                var named = await NamedTemplateAsync(target, tenantId, ct);
                var kind = PrintTargetKinds.KindOf(target, named?.TemplateType);

                // A till-printer target takes the till's chain; every other target
                // goes through the resolver, which does not send a kitchen ticket
                // of a department without a usable printer to the till.
                Resolved resolved;
                if (target.Destination == "TerminalPrinter")
                {
                    // The till's chain resolves once, on the first TerminalPrinter target. Every
                    // later one reuses the same result, including a null printer, so each of those
                    // targets is skipped for the same reason without another query.
                    if (slipChain is null)
                    {
                        var printer2 = await ReceiptPrinterResolver.ResolveAsync(_db, tenantId, input.BranchId, input.TerminalId, ct);
                        slipChain = new Resolved(printer2, PrintPlanPrinterSource.TerminalChain, null, null);
                    }
                    resolved = slipChain;
                }
                else
                {
                    // Only a kitchen-kind target forbids the department's fall-through to the
                    // till.
                    resolved = await ResolvePrinterAsync(target, input, kind == NewLinesKind.Kitchen, ct);
                }

                if (resolved.Printer is null)
                {
                    // Only a missing department printer for a kitchen ticket, or a switched-off
                    // printer for a kitchen ticket, becomes a problem. Any other miss is logged or
                    // only skipped.
                    if (resolved.Skip == PrintPlanSkipReason.DepartmentPrinterUnavailable)
                        problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.DepartmentPrinterUnavailable, target.Id, resolved.SkippedPrinter, resolved.SkippedName ?? string.Empty));
                    else if (resolved.Skip == PrintPlanSkipReason.PrinterInactive && kind == NewLinesKind.Kitchen)
                        problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.PrinterSwitchedOff, target.Id, resolved.SkippedPrinter, resolved.SkippedName ?? string.Empty));
                    else if (target.Destination != "Printer")
                        _logger.LogWarning(
                            "No receipt printer for the slip on send of ticket {TicketId}: till {TerminalId} has none and branch {BranchId} has no usable default; the slip is not printed",
                            input.TicketId, input.TerminalId, input.BranchId);
                    skips.Add(new PrintPlanSkip(target.Id, resolved.Skip ?? PrintPlanSkipReason.NoPrinter, target.PrinterId, resolved.SkippedName));
                    continue;
                }

                var (printer, movedFrom) = await FallbackAsync(resolved.Printer, input.BranchId, tenantId, ct);
                if (movedFrom is not null)
                    problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.MovedToFallback, target.Id, printer, movedFrom.ShownName));

                // A slip on a printer that cannot print is not printed.
                if (kind == NewLinesKind.Slip)
                {
                    // Only slips are checked against the discovered printers. A kitchen ticket
                    // keeps its printer after the fallback step even when that printer cannot
                    // print.
                    var discovered = await DiscoveredAsync(tenantId, ct);
                    var reason = PrinterUsability.ReasonFor(printer, discovered);
                    if (reason is not null)
                    {
                        _logger.LogWarning(
                            "The slip on send of ticket {TicketId} resolved to printer {PrinterId} ({PrinterName}), which cannot print ({Reason}); the slip is not printed",
                            input.TicketId, printer.Id, printer.Name, reason);
                        skips.Add(new PrintPlanSkip(target.Id, PrintPlanSkipReason.SlipPrinterUnusable, printer.Id, printer.Name));
                        continue;
                    }
                }

                // One job per printer, kind, template and copies: targets that
                // land there together are one job with the lines of all of them.
                // A slip and a kitchen ticket on one printer are two pieces of paper.
                var existing = destinations.FirstOrDefault(d =>
                    d.Printer.Id == printer.Id && d.Kind == kind &&
                    d.Template?.Id == named?.Id && d.FirstTarget.Copies == target.Copies);

                if (existing is null)
                {
                    // The list is copied so that later merges never change the target's own list.
                    destinations.Add(new Destination(printer, kind, target, named, lines.ToList(), movedFrom, resolved.Source));
                    continue;
                }

                // Lines already in the job are not added twice, so two category targets that
                // overlap still print each line once. The order is restored by the sort after the
                // loop.
                foreach (var id in lines)
                    if (!existing.Lines.Contains(id))
                        existing.Lines.Add(id);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex,
                    "Target {TargetId} of print document {Document} failed for ticket {TicketId}",
                    target.Id, document.Name, input.TicketId);
                problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.Failed, target.Id, null, ex.Message));
                skips.Add(new PrintPlanSkip(target.Id, PrintPlanSkipReason.Failed));
            }
        }

        // Lines leave in the order they were sent, and the kitchen tickets
        // before the slips, so the kitchen's paper comes off before the till's.
        foreach (var destination in destinations)
            destination.Lines.Sort((a, b) => sendOrder[a].CompareTo(sendOrder[b]));

        // The kind fallback template, read once for the lot.
        PrintTemplate? kitchenDefault = null;
        PrintTemplate? slipDefault = null;
        bool kitchenDefaultLoaded = false;
        bool slipDefaultLoaded = false;

        // Kitchen tickets come first because false sorts before true. Within each kind, the job
        // whose earliest line was sent first comes first. Lines[0] always exists: a destination is
        // only created with a non-empty list, and the sort above has already put its earliest line
        // first. For example, a kitchen job holding lines sent 3rd and 5th goes before a slip
        // holding the 1st.
        foreach (var destination in destinations.OrderBy(d => d.Kind != NewLinesKind.Kitchen).ThenBy(d => sendOrder[d.Lines[0]]))
        {
            try
            {
                PrintTemplate? template = destination.Template;
                if (template is null && destination.Kind == NewLinesKind.Kitchen)
                {
                    if (!kitchenDefaultLoaded)
                    {
                        // Sorting IsDefault descending puts a default template first, but any
                        // active kitchen template is taken when none is marked default. Among
                        // several non-default templates, which one comes back is not fixed.
                        kitchenDefault = await _db.PrintTemplates.AsNoTracking()
                            .Where(t => t.TenantId == tenantId && t.TemplateType == "KitchenTicket" && t.IsActive)
                            .OrderByDescending(t => t.IsDefault)
                            .FirstOrDefaultAsync(ct);
                        kitchenDefaultLoaded = true;
                    }
                    template = kitchenDefault;
                }
                else if (template is null)
                {
                    if (!slipDefaultLoaded)
                    {
                        slipDefault = await _db.PrintTemplates.AsNoTracking()
                            .Where(t => t.TenantId == tenantId && t.TemplateType == "Receipt" && t.IsActive && t.Name != "__test_print__")
                            .OrderByDescending(t => t.IsDefault)
                            .FirstOrDefaultAsync(ct);
                        slipDefaultLoaded = true;
                    }
                    template = slipDefault;
                }

                jobs.Add(new PlannedPrintJob(
                    destination.FirstTarget,
                    destination.Printer,
                    destination.MovedFrom,
                    template,
                    destination.Kind,
                    destination.Lines,
                    destination.Source,
                    HostAway: IsAwayTill(destination.Printer, tenantId),
                    TemplateNamed: destination.Template is not null));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex,
                    "Print document {Document} failed on printer {PrinterId} for ticket {TicketId}",
                    document.Name, destination.Printer.Id, input.TicketId);
                problems.Add(new PrintDocumentProblem(PrintDocumentProblemKind.Failed, destination.FirstTarget.Id, destination.Printer, ex.Message));
                skips.Add(new PrintPlanSkip(destination.FirstTarget.Id, PrintPlanSkipReason.Failed, destination.Printer.Id, destination.Printer.Name));
            }
        }

        return new PrintPlan(jobs, problems, skips, null, Usability: _discovered);
    }

    // ---------------------------------------------------------------
    // the printer
    // ---------------------------------------------------------------

    /// <summary>
    /// Where this target prints:
    /// <list type="bullet">
    ///   <item><c>Printer</c> — the named printer, when it is active, of this branch and not a label printer.</item>
    ///   <item><c>TerminalPrinter</c> — the sending till's receipt printer, then its branch's default.</item>
    ///   <item><c>DepartmentPrinter</c> — the department's receipt printer; a kitchen ticket whose department has none usable is not printed, anything else falls back to the till's receipt printer.</item>
    /// </list>
    /// </summary>
    private async Task<Resolved> ResolvePrinterAsync(PrintDocumentTarget target, PrintPlanInput input, bool kitchenKind, CancellationToken ct)
    {
        Printer? printer;
        switch (target.Destination)
        {
            case "Printer":
                // Printers of another tenant are filtered out, so a foreign id reads as missing.
                printer = target.PrinterId is { } id
                    ? await _db.Printers.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id && p.TenantId == input.TenantId, ct)
                    : null;
                if (printer is null)
                {
                    _logger.LogInformation("Print target {TargetId} names printer {PrinterId}, which no longer exists; skipped", target.Id, target.PrinterId);
                    return new Resolved(null, PrintPlanPrinterSource.Explicit, PrintPlanSkipReason.PrinterMissing, null);
                }
                if (!printer.IsActive)
                    return new Resolved(null, PrintPlanPrinterSource.Explicit, PrintPlanSkipReason.PrinterInactive, printer.Name, printer);
                if (printer.BranchId != input.BranchId)
                {
                    _logger.LogDebug("Print target {TargetId}: printer {PrinterId} serves another branch; skipped for branch {BranchId}", target.Id, printer.Id, input.BranchId);
                    return new Resolved(null, PrintPlanPrinterSource.Explicit, PrintPlanSkipReason.PrinterOtherBranch, printer.Name);
                }
                if (printer.PrinterType == "Label")
                {
                    _logger.LogWarning("Print target {TargetId}: printer {PrinterId} is a label printer; skipped", target.Id, printer.Id);
                    return new Resolved(null, PrintPlanPrinterSource.Explicit, PrintPlanSkipReason.PrinterIsLabel, printer.Name);
                }
                return new Resolved(printer, PrintPlanPrinterSource.Explicit, null, null);

            case "DepartmentPrinter":
                Guid? departmentId = input.DepartmentId;
                Guid? printerId = null;
                if (departmentId is not null)
                {
                    printerId = await _db.Departments.AsNoTracking()
                        .Where(d => d.Id == departmentId.Value)
                        .Select(d => d.ReceiptPrinterId)
                        .FirstOrDefaultAsync(ct);
                }

                Printer? departmentPrinter = null;
                if (printerId is { } pid)
                    departmentPrinter = await _db.Printers.AsNoTracking()
                        .FirstOrDefaultAsync(p => p.Id == pid && p.TenantId == input.TenantId, ct);

                // The receipt printer qualifies for a kitchen ticket too — it
                // is the same printer, not a second rule.
                bool usable = departmentPrinter is not null && departmentPrinter.IsActive && departmentPrinter.BranchId == input.BranchId && departmentPrinter.PrinterType != "Label";

                // A printer that cannot print still counts when its fallback can.
                if (usable)
                    usable = PrinterUsability.ReasonFor(departmentPrinter!, await DiscoveredAsync(input.TenantId, ct)) is null
                        || await UsableFallbackAsync(departmentPrinter!, input.BranchId, input.TenantId, ct) is not null;

                if (usable)
                    return new Resolved(departmentPrinter, PrintPlanPrinterSource.Department, null, null);

                // A kitchen ticket is never sent to the till here. Only a target of another kind
                // falls through to the till's receipt chain.
                if (kitchenKind)
                {
                    _logger.LogWarning(
                        "Print target {TargetId}: department {DepartmentId} has no usable printer of branch {BranchId} for its kitchen ticket ({Printer}); the kitchen lines of ticket {TicketId} on it are not printed",
                        target.Id, input.DepartmentId, input.BranchId, departmentPrinter?.Name ?? "none set", input.TicketId);
                    // The printer is kept so that the DepartmentPrinterUnavailable problem can
                    // name it; it is null when none is set.
                    return new Resolved(null, PrintPlanPrinterSource.Department, PrintPlanSkipReason.DepartmentPrinterUnavailable, departmentPrinter?.Name, departmentPrinter);
                }

                var chain = await ReceiptPrinterResolver.ResolveAsync(_db, input.TenantId, input.BranchId, input.TerminalId, ct);
                return new Resolved(chain, PrintPlanPrinterSource.DepartmentFellToChain, null, null);

            default: // TerminalPrinter
                var terminal = await ReceiptPrinterResolver.ResolveAsync(_db, input.TenantId, input.BranchId, input.TerminalId, ct);
                return new Resolved(terminal, PrintPlanPrinterSource.TerminalChain, null, null);
        }
    }

    /// <summary>The named template if it is usable; otherwise <c>null</c> — the caller falls back.</summary>
    private async Task<PrintTemplate?> NamedTemplateAsync(PrintDocumentTarget target, Guid tenantId, CancellationToken ct)
    {
        if (target.TemplateId is not { } templateId)
            return null;

        var template = await _db.PrintTemplates.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == templateId && t.TenantId == tenantId && t.IsActive, ct);
        // A label template is treated like a missing one, so the kind default takes its place.
        if (template is null || template.TemplateType == "Label")
        {
            _logger.LogInformation("Print target {TargetId} names template {TemplateId}, which is gone or unusable; the default is used", target.Id, templateId);
            return null;
        }
        return template;
    }

    private async Task<PrintTemplate?> WholeTicketTemplateAsync(Guid tenantId, Guid? typeTemplateId, CancellationToken ct)
    {
        PrintTemplate? template = null;
        if (typeTemplateId is { } typed)
            template = await _db.PrintTemplates.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == typed && t.TenantId == tenantId && t.IsActive, ct);
        // The whole-ticket default needs IsDefault set. The new-lines slip default below also
        // accepts any active receipt template when none is marked default.
        return template ?? await _db.PrintTemplates.AsNoTracking()
            .FirstOrDefaultAsync(t => t.TenantId == tenantId && t.TemplateType == "Receipt" && t.IsDefault && t.IsActive, ct);
    }

    /// <summary>
    /// The category of each line, for a target bound to a category. A manual
    /// line has no product: it matches a target without a category, and only those.
    /// </summary>
    private async Task<Dictionary<Guid, Guid?>> CategoriesAsync(IReadOnlyList<PrintPlanLine> lines, CancellationToken ct)
    {
        var productIds = lines.Where(l => l.ProductId is not null).Select(l => l.ProductId!.Value).Distinct().ToList();
        var productCategory = productIds.Count == 0
            ? new Dictionary<Guid, Guid?>()
            : await _db.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .Select(p => new { p.Id, p.CategoryId })
                .ToDictionaryAsync(p => p.Id, p => p.CategoryId, ct);

        var result = new Dictionary<Guid, Guid?>();
        // A category set on the line itself wins over the product's category. A line with neither
        // maps to null, and null never equals a target's category, so such a line only matches
        // targets with no category.
        foreach (var line in lines)
            result[line.Id] = line.CategoryId ?? (line.ProductId is { } p ? productCategory.GetValueOrDefault(p) : null);
        return result;
    }

    // ---------------------------------------------------------------
    // the discovered-printer check
    // ---------------------------------------------------------------

    /// <summary>
    /// The printers the workstations of this tenant have discovered, loaded at
    /// most once per plan.
    /// </summary>
    private async Task<PrinterUsability.DiscoveredTargets> DiscoveredAsync(Guid tenantId, CancellationToken ct)
    {
        // The discovered printers are loaded once per planner instance and reused for every check.
        // The plan returns _discovered, which is still null when no check was ever needed.
        _discovered ??= await PrinterUsability.LoadAsync(_db, tenantId, ct);
        return _discovered;
    }

    /// <summary>
    /// A printer that cannot print moves its jobs to its stated fallback when
    /// that one can print; otherwise it stays.
    /// </summary>
    private async Task<(Printer Printer, Printer? MovedFrom)> FallbackAsync(Printer printer, Guid branchId, Guid tenantId, CancellationToken ct)
    {
        // With no fallback set, the discovered printers are never loaded for this printer.
        if (printer.FallbackPrinterId is not { } fallbackId)
            return (printer, null);

        var discovered = await DiscoveredAsync(tenantId, ct);
        if (PrinterUsability.ReasonFor(printer, discovered) is null)
            return (printer, null);

        // The move only happens when the fallback exists for this tenant, is active, belongs to
        // this branch, is not a label printer and can print itself.
        var fallback = await UsableFallbackAsync(printer, branchId, tenantId, ct);

        if (fallback is null)
        {
            _logger.LogWarning(
                "Printer {PrinterId} ({PrinterName}) cannot print and its fallback {FallbackId} cannot either; nothing moved",
                printer.Id, printer.Name, fallbackId);
            return (printer, null);
        }

        _logger.LogInformation(
            "Printer {PrinterId} ({PrinterName}) cannot print; its jobs go to the fallback {FallbackId} ({FallbackName})",
            printer.Id, printer.Name, fallback.Id, fallback.Name);
        return (fallback, printer);
    }

    private async Task<Printer?> UsableFallbackAsync(Printer printer, Guid branchId, Guid tenantId, CancellationToken ct)
    {
        if (printer.FallbackPrinterId is not { } fallbackId)
            return null;
        var fallback = await _db.Printers.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == fallbackId && p.TenantId == tenantId, ct);
        // Any single failed condition means there is no usable fallback; the caller then keeps the
        // original printer.
        if (fallback is null || !fallback.IsActive || fallback.BranchId != branchId || fallback.PrinterType == "Label" ||
            PrinterUsability.ReasonFor(fallback, await DiscoveredAsync(tenantId, ct)) is not null)
            return null;
        return fallback;
    }

    // ---------------------------------------------------------------
    // the paired host
    // ---------------------------------------------------------------

    /// <summary>
    /// Whether the printer's host is a terminal that the host registry of this
    /// tenant does not have connected.
    /// </summary>
    private bool IsAwayTill(Printer printer, Guid tenantId)
    {
        // A job counts as away only when a registry is present, the host id names a terminal, and
        // that host is not connected for this tenant.
        return _hosts is not null &&
               DeviceHostIds.IsTerminal(printer.HostId, out _) &&
               _hosts.GetForTenant(DeviceHostIds.ForPrinter(printer.HostId), tenantId) is null;
    }

    // ---------------------------------------------------------------
    // results
    // ---------------------------------------------------------------

    private sealed record Resolved(
        Printer? Printer,
        PrintPlanPrinterSource Source,
        PrintPlanSkipReason? Skip,
        string? SkippedName,
        Printer? SkippedPrinter = null);

    /// <summary>
    /// One printer chosen by a new-lines target, with the lines it has to
    /// print. The kind and the template take part in the identity, so a
    /// kitchen ticket and a slip on one printer are two jobs and not one.
    /// </summary>
    private sealed record Destination(
        Printer Printer,
        NewLinesKind Kind,
        PrintDocumentTarget FirstTarget,
        PrintTemplate? Template,
        List<Guid> Lines,
        Printer? MovedFrom,
        PrintPlanPrinterSource Source);
}
