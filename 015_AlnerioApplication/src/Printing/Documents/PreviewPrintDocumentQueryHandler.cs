using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Documents;

// Preview — the plan without firing. FireDocument's dry run (ADR-0025): one planner, so the
// answer cannot drift from what the triggers will do. Nothing printed, nothing marked handled.
/// <summary>
/// Assembles the full plan answer without firing: one printed job per recipient copy,
/// plus what the plan decided against each target and why. The same planner a fire uses,
/// so the preview cannot drift from what the triggers will do.
/// </summary>
/// <param name="db">Tenant database context — reads only.</param>
/// <param name="tenant">Current tenant context — supplies the tenant id for filtering.</param>
/// <param name="hosts">Device host registry — handed to the planner.</param>
/// <param name="logger">Logger — handed to the planner.</param>
public class PreviewPrintDocumentQueryHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    IDeviceHostRegistry hosts,
    ILogger<PreviewPrintDocumentQueryHandler> logger)
    : IRequestHandler<PreviewPrintDocumentQuery, PrintDocumentPreviewDto>
{
    /// <summary>
    /// Assembles the preview for one document: the planner's jobs and skips, with each job
    /// marked printable or not under the current printer usability model.
    /// </summary>
    /// <param name="request">The preview query carrying the document and optional ticket/till.</param>
    /// <param name="ct">Cancellation token, forwarded to repository calls.</param>
    /// <returns>The plan answer, including warnings (printing disabled, inactive document).</returns>
    public async Task<PrintDocumentPreviewDto> Handle(PreviewPrintDocumentQuery request, CancellationToken ct)
    {
        var tenantId = tenant.TenantId;

        var document = await db.PrintDocuments.AsNoTracking().Include(d => d.Targets)
                           .FirstOrDefaultAsync(d => d.Id == request.DocumentId && d.TenantId == tenantId, ct)
                       ?? throw new NotFoundException(nameof(PrintDocument), request.DocumentId);

        var warnings = new List<string>();
        // The till used by the planner is the requested one, else the session's; only a requested
        // one is checked below.
        Guid? terminalId = request.TerminalId ?? tenant.TerminalId; // presented wholesale, named or not
        Guid? terminalBranch = null;
        // A requested till that does not exist is an error, while an unknown session till is
        // tolerated.
        if (request.TerminalId is { } namedTill)
        {
            var terminal = await db.Terminals.AsNoTracking()
                .Where(t => t.Id == namedTill && t.TenantId == tenantId)
                .Select(t => new { t.BranchId })
                .FirstOrDefaultAsync(ct) ?? throw Invalid("The till does not exist.");
            terminalBranch = terminal.BranchId;
        }
        else if (terminalId is { } sessionTill)
        {
            // The session's till is not the operator's choice: an unknown one just leaves no branch.
            terminalBranch = await db.Terminals.AsNoTracking()
                .Where(t => t.Id == sessionTill && t.TenantId == tenantId)
                .Select(t => (Guid?)t.BranchId)
                .FirstOrDefaultAsync(ct);
        }
        List<SampleLine> lines;
        PrintPlan plan;
        if (request.TicketId is { } tid)
        {
            var ticket = await db.Tickets.AsNoTracking().Include(t => t.OrderLines)
                             .FirstOrDefaultAsync(t => t.Id == tid && t.TenantId == tenantId, ct)
                         ?? throw new NotFoundException("Ticket", request.TicketId!.Value);
            // Whole-ticket documents take the lines PrintDocumentPlanner.GatesWholeTicket lets
            // through; the new-lines mode starts from every line and narrows to the sendable ones.
            var all = document.Mode == "NewLines"
                ? ticket.OrderLines.ToList()
                : ticket.OrderLines.Where(PrintDocumentPlanner.GatesWholeTicket).ToList();
            // A voided ticket always warns; a ticket that cannot send orders warns only in
            // new-lines mode, where sending is what the preview plans.
            if (ticket.State == "Voided" || (document.Mode == "NewLines" && !ticket.CanSendOrders))
                warnings.Add("TICKET_CLOSED_OR_VOIDED");
            if (document.Mode == "NewLines")
            {
                // When every line has already been sent, preview the live untimed lines instead
                // and say so.
                var pending = all.Where(l => l.IsLive && !l.IsTimed).ToList();
                // pending is taken before this narrowing, so the fallback still has the live
                // untimed lines when no line is sendable.
                all = [.. all.Where(l => l.IsSendable)];
                // Only when nothing is sendable and something is pending; an empty ticket stays
                // empty with no warning.
                if (all.Count == 0 && pending.Count > 0)
                {
                    warnings.Add("ALL_LINES_SENT");
                    all = pending;
                }
            }
            // A named till must belong to the ticket's branch.
            if (request.TerminalId is not null && terminalBranch != ticket.BranchId)
                throw Invalid("The till belongs to another branch than the ticket's.");
            lines = all.Select(l => new SampleLine(
                new PrintPlanLine(l.Id, l.ProductId, null),
                new PrintDocumentPreviewLineDto(l.Id, l.ProductId, null, l.ProductNameAr, l.ProductNameEn, l.Quantity, l.UnitCode))).ToList();
            plan = await new PrintDocumentPlanner(db, hosts, logger).PlanAsync(document,
                new PrintPlanInput(tenantId, ticket.BranchId, ticket.DepartmentId, ticket.TicketTypeId, terminalId,
                    [.. lines.Select(l => l.Plan)], ticket.Id), ct);
        }
        else
        {
            // The SAMPLING branch: a preview without a ticket. The requested branch (or, when
            // none is named, the till's branch, the session's branch, or the tenant's first
            // active branch) stands in for the branch the document fires against.
            var branchId = await SampleBranchAsync(request, terminalBranch, ct);
            // terminalBranch here is the requested till's branch whenever a till is requested, so
            // this holds unless the request also names a different branch.
            if (request.TerminalId is not null && terminalBranch != branchId)
                throw Invalid("The till belongs to another branch than the sample's.");
            // With neither a ticket type nor a department, the plan runs with Guid.Empty as the
            // type.
            var typeId = request.TicketTypeId ?? Guid.Empty;
            if (request.DepartmentId is { } d)
            {
                var defaultType = await db.Departments.AsNoTracking()
                    .Where(x => x.Id == d && x.TenantId == tenantId)
                    .Select(x => (Guid?)x.TicketTypeId).FirstOrDefaultAsync(ct)
                    ?? throw Invalid("The department does not exist.");
                // A requested ticket type wins over the department's default type.
                typeId = request.TicketTypeId ?? defaultType;
            }
            // Only a requested type is checked; a type taken from the department is used as it
            // stands.
            if (request.TicketTypeId is not null
                && !await db.TicketTypes.AsNoTracking().AnyAsync(t => t.Id == typeId && t.TenantId == tenantId, ct))
                throw Invalid("The ticket type does not exist.");
            // A null line list is treated as an empty sample rather than an error.
            lines = await SampleLinesAsync(request.Lines ?? [], ct);
            plan = await new PrintDocumentPlanner(db, hosts, logger).PlanAsync(document,
                new PrintPlanInput(tenantId, branchId, request.DepartmentId, typeId, terminalId,
                    [.. lines.Select(l => l.Plan)], null), ct);
        }
        // The plan may already carry the usability it was computed with; loading only when it does
        // not keeps both answers on the same model.
        var usability = plan.Usability ?? await PrinterUsability.LoadAsync(db, tenantId, ct);
        // Names of the fallback printers a host-away job would be forwarded to.
        var dispatchFallbackIds = plan.Jobs
            .Where(j => j.HostAway && j.MovedFrom is null && j.Printer.FallbackPrinterId is not null)
            .Select(j => j.Printer.FallbackPrinterId!.Value).Distinct().ToList();
        // With no forwarded fallbacks the query is skipped altogether.
        var printerNames = dispatchFallbackIds.Count == 0 ? new Dictionary<Guid, string>() : await db.Printers.AsNoTracking()
            .Where(p => dispatchFallbackIds.Contains(p.Id) && p.IsActive)
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Keyed by line id and keeping the first, so a repeated id cannot make ToDictionary throw;
        // job line ids with no display entry are dropped at the next step.
        var display = lines.GroupBy(l => l.Plan.Id).ToDictionary(g => g.Key, g => g.First().Display);
        var sortOrder = document.Targets.ToDictionary(t => t.Id, t => t.SortOrder);
        // Jobs come off the plan NOW — its copies and recipients, not the document's current shape,
        // which a later edit can change out from under a past preview.
        var displayJobs = new List<PrintDocumentPreviewJobDto>();
        foreach (var job in plan.Jobs)
        {
            // A job is forwarded only when its host is away, it was not already moved, and its
            // fallback printer is active; an inactive fallback is left out of printerNames, so no
            // forward is shown.
            var forward = job is { HostAway: true, MovedFrom: null } && job.Printer.FallbackPrinterId is { } fallbackId && printerNames.ContainsKey(fallbackId) ? (Guid?)fallbackId : null;
            var jobLines = job.LineIds.Where(display.ContainsKey).Select(id => display[id]).ToList();
            // One display row per copy, numbered from 1: a job with Copies = 3 gives rows 1, 2 and
            // 3, each carrying the total of 3.
            for (var i = 1; i <= job.Copies; i++)
                displayJobs.Add(new(
                    job.FirstTarget.Id, sortOrder.GetValueOrDefault(job.FirstTarget.Id),
                    job.Printer.Id, job.Printer.Name,
                    job.Template?.Id, job.Template?.Name, job.Kind?.ToString() ?? "WholeTicket",
                    job.Source.ToString(), job.Copies, i,
                    job.MovedFrom?.Id, job.MovedFrom?.Name, PrinterUsability.ReasonFor(job.Printer, usability),
                    job.HostAway, forward, forward is { } forwardId ? printerNames[forwardId] : null, jobLines));
        }

        // Skip rows carry their target's sort order; a target id the map does not know gets 0.
        var skips = plan.Skips.Select(s => new PrintDocumentPreviewSkipDto(
            s.TargetId, sortOrder.GetValueOrDefault(s.TargetId), s.Reason.ToString(), s.PrinterId, s.PrinterName)).ToList();

        // A tenant with no "Printing" flag row reads as false, so a missing flag warns just as a
        // disabled one does. Insert at 0 keeps this warning first whatever was added earlier.
        if (!await db.FeatureFlags.AsNoTracking()
                .Where(f => f.TenantId == tenantId && f.FeatureName == "Printing")
                .Select(f => f.IsEnabled).FirstOrDefaultAsync(ct))
            warnings.Insert(0, "PRINTING_DISABLED");
        if (!document.IsActive)
            warnings.Add("DOCUMENT_INACTIVE");
        // A till is needed when a job resolved its printer through the till or a department chain,
        // or a till-printer target was skipped for lack of a printer; the warning only matters
        // when no till is known.
        if ((plan.Jobs.Any(j => j.Source == PrintPlanPrinterSource.TerminalChain || j.Source == PrintPlanPrinterSource.DepartmentFellToChain)
             || document.Targets.Any(t => t.Destination == "TerminalPrinter"
                 && plan.Skips.Any(s => s.TargetId == t.Id && s.Reason == PrintPlanSkipReason.NoPrinter)))
            && terminalId is null)
            warnings.Add("NO_TERMINAL");
        // More than 4 display rows, counting each copy, warns that one fire sends output widely.
        if (displayJobs.Count > 4)
            warnings.Add("FAN_OUT");
        return new PrintDocumentPreviewDto(document.Id, document.Name, document.Mode, displayJobs.Count, displayJobs, skips, warnings);
    }

    // The branch to SAMPLE against for a ticketless preview: the branch the request names, else
    // the till's branch, else the session's branch, else the tenant's first active branch
    // (the default one first).
    private async Task<Guid> SampleBranchAsync(PreviewPrintDocumentQuery request, Guid? terminalBranch, CancellationToken ct)
    {
        var tenantId = tenant.TenantId;
        if (request.BranchId is { } named)
        {
            // An operator naming a branch that does not exist is an error, not a wrong answer.
            if (!await db.Branches.AsNoTracking().AnyAsync(b => b.Id == named && b.TenantId == tenantId, ct))
                throw Invalid("The branch does not exist.");
            return named;
        }

        // The named/presented till's branch is where a DEFAULT resolves from (the planner's
        // middle rung) — a business with more than one till previews the branch that prints.
        if (terminalBranch is { } terminal) return terminal;
        if (tenant.BranchId is { } presented) return presented;
        // Default branch first, then the oldest by creation; inactive branches are never sampled.
        return await db.Branches.AsNoTracking()
            .Where(b => b.TenantId == tenantId && b.IsActive)
            .OrderByDescending(b => b.IsDefault).ThenBy(b => b.CreatedAt)
            .Select(b => (Guid?)b.Id).FirstOrDefaultAsync(ct)
            ?? throw Invalid("The sample names no branch and the business has none.");
    }

    // The sample's lines, looked up: the client names a product or a category, and the preview
    // says what that line is. There is nothing to save, so a product id that does not exist is an
    // error here rather than a missing catalogue category on a real line.
    private async Task<List<SampleLine>> SampleLinesAsync(List<PrintDocumentPreviewLineInput> inputs, CancellationToken ct)
    {
        // The whole point of a sample is comparing documents against the SAME lines — a
        // hand-rolled ticket of any size will do, but not an unbounded one.
        const int lineCap = 50;
        // At most 50 lines; 51 is rejected before any lookup.
        if (inputs.Count > lineCap)
            throw Invalid($"A sample has at most {lineCap} lines.");
        // A null quantity passes here and becomes 1 below; zero or negative is rejected.
        if (inputs.Any(i => i.Quantity is <= 0))
            throw Invalid("A sample line's quantity must be above zero.");

        var tenantId = tenant.TenantId;
        var productIds = inputs.Where(i => i.ProductId is not null).Select(i => i.ProductId!.Value).Distinct().ToList();
        var categoryIds = inputs.Where(i => i.CategoryId is not null).Select(i => i.CategoryId!.Value).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => p.TenantId == tenantId && productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.NameAr, p.NameEn, p.CategoryId, p.UnitCode })
            .ToDictionaryAsync(p => p.Id, ct);
        var categories = await db.Categories.AsNoTracking()
            .Where(c => c.TenantId == tenantId && categoryIds.Contains(c.Id))
            .Select(c => new { c.Id, c.NameAr, c.NameEn }).ToDictionaryAsync(c => c.Id, ct);
        // The ids were made distinct, so a count mismatch means at least one id is unknown to this
        // tenant, not a duplicate.
        if (products.Count != productIds.Count || categories.Count != categoryIds.Count)
            throw Invalid("A sample line names a product or category that does not exist.");

        var result = new List<SampleLine>();
        foreach (var input in inputs)
        {
            // Sample lines get fresh ids on every call, so two previews of the same sample share
            // no line ids.
            var lineId = Guid.NewGuid();
            var quantity = input.Quantity ?? 1;
            if (input.ProductId is { } productId)
            {
                var product = products[productId];
                // The client's category, when it sent one: the ticket-type fallback
                // sample does not know the tenant's categories and sends none.
                var categoryId = input.CategoryId ?? product.CategoryId;
                result.Add(new(
                    new PrintPlanLine(lineId, productId, categoryId),
                    new PrintDocumentPreviewLineDto(lineId, productId, categoryId, product.NameAr, product.NameEn, quantity, product.UnitCode)));
            }
            else
            {
                // A line with neither product nor category yields a line with no names and no
                // category.
                var category = input.CategoryId is { } categoryId ? categories[categoryId] : null;
                result.Add(new(
                    new PrintPlanLine(lineId, null, input.CategoryId),
                    new PrintDocumentPreviewLineDto(lineId, null, input.CategoryId, category?.NameAr, category?.NameEn, quantity, "EA")));
            }
        }

        return result;
    }

    private sealed record SampleLine(PrintPlanLine Plan, PrintDocumentPreviewLineDto Display);
    // A bad sample control is a domain error whose message names the control.
    private static DomainException Invalid(string message) => new("PRINT_DOCUMENT_PREVIEW_INVALID", message);
}
