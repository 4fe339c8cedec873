/*
 * Builds print jobs for point-of-sale tickets: customer receipts, kitchen or station tickets, and
 * instruction slips. Each job carries a camelCase JSON snapshot of the ticket for a template to
 * render. The public receipt entry hands the whole request to PrintDocumentExecutor and maps its
 * outcome back to a ReceiptPrintResult. The legacy receipt path and the kitchen path instead read
 * feature flags, printers, templates and ticket rows from the tenant context themselves, add
 * PrintJob rows as "Queued", and push them at once to hosts that are neither the server nor a
 * terminal. No SaveChanges is called in this class, so jobs and their status changes are written
 * only when the shared context is saved.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Application.Printing.Documents;
using Alnerio.Application.Printing.Interfaces;
using Alnerio.Application.Printing.Routing;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Printing.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Alnerio.Application.Printing.Services;

// The tenant-admin receipt print delegates to the document executor; the
// legacy per-job implementation is kept below.
public static class PrintService
{
    /// <summary>
    /// Print a ticket via the tenant-admin path. Delegates to the document
    /// executor: template resolution, the single-copy receipt, receipt-printer
    /// resolution and the status vocabulary all live there. Only the
    /// <see cref="ReceiptPrintOutcome"/> categories the host side already
    /// branches on come back out.
    /// </summary>
    public static async Task<ReceiptPrintResult> PrintTicketAsync(
        Guid tenantId,
        Guid branchId,
        Guid ticketId,
        Guid userId,
        ITenantDbContext db,
        IPrintNotificationService printNotificationService,
        ILogger logger,
        CancellationToken ct,
        bool isCopy = false,
        Guid? terminalId = null,
        IDeviceHostRegistry hosts = null,
        bool oneCopyOnThisTill = false)
    {
        // The executor is created per call from the caller's context, notifier, host registry and
        // logger, and the fixed "customer-receipt" key names the document it prints.
        var outcome = await new PrintDocumentExecutor(db, printNotificationService, hosts, logger).ExecuteAsync(
            new PrintDocumentRequest(
                TenantId: tenantId,
                TicketId: ticketId,
                UserId: userId,
                TerminalId: terminalId,
                BootstrapKey: "customer-receipt",
                IsCopy: isCopy,
                OneCopyOnThisTill: oneCopyOnThisTill),
            ct);

        // The executor's richer status is collapsed into the receipt categories here, so callers
        // never see executor types; ToReceiptResult decides which statuses fold together.
        return ToReceiptResult(outcome);
    }

    // The legacy per-job receipt print: resolves the receipt printer and the
    // receipt template itself and enqueues a single job for the ticket.
    internal static async Task<ReceiptPrintResult> PrintTicketLegacyAsync(
        Guid tenantId,
        Guid branchId,
        Guid ticketId,
        Guid userId,
        ITenantDbContext db,
        IPrintNotificationService printNotificationService,
        ILogger logger,
        CancellationToken ct,
        bool isCopy = false,
        Guid? terminalId = null,
        IDeviceHostRegistry? hosts = null)
    {
        // A tenant with no "Printing" flag row reads as false here, because FirstOrDefaultAsync
        // over a bool projection yields false, so printing has to be enabled explicitly before any
        // lookup below runs.
        if (!await db.FeatureFlags.AsNoTracking()
                .Where(f => f.TenantId == tenantId && f.FeatureName == "Printing")
                .Select(f => f.IsEnabled)
                .FirstOrDefaultAsync(ct))
        {
            logger.LogDebug("Printing feature disabled for tenant {TenantId}, skipping print for ticket {TicketId}",
                tenantId, ticketId);
            // Every early exit returns an empty job list with HostOffline false, so callers can
            // read Jobs and HostOffline without null checks.
            return new ReceiptPrintResult(ReceiptPrintOutcome.PrintingDisabled, Array.Empty<PrintJob>(), HostOffline: false);
        }

        // The printer is resolved before the ticket is loaded, so a branch with no receipt printer
        // reports NoActivePrinter even for a ticket id that does not exist.
        var printer = await ReceiptPrinterResolver.ResolveAsync(db, tenantId, branchId, terminalId, ct);
        if (printer is null)
        {
            logger.LogDebug("No active receipt printer for branch {BranchId}, skipping print for ticket {TicketId}",
                branchId, ticketId);
            return new ReceiptPrintResult(ReceiptPrintOutcome.NoActivePrinter, Array.Empty<PrintJob>(), HostOffline: false);
        }

        // AsSplitQuery loads each included collection in its own round trip instead of one wide
        // join multiplied across lines, modifiers, customizations, payments, calculations, links
        // and tags; tracking is off because the ticket is only read.
        var ticket = await db.Tickets
            .AsNoTracking()
            .AsSplitQuery()
            .Include(t => t.OrderLines).ThenInclude(o => o.Modifiers)
            .Include(t => t.OrderLines).ThenInclude(o => o.RecipeCustomizations)
            .Include(t => t.Payments)
            .Include(t => t.Calculations)
            .Include(t => t.EntityLinks)
            .Include(t => t.Tags)
            .FirstOrDefaultAsync(t => t.Id == ticketId, ct);

        if (ticket is null)
        {
            logger.LogWarning("Ticket {TicketId} not found, skipping print", ticketId);
            return new ReceiptPrintResult(ReceiptPrintOutcome.TicketNotFound, Array.Empty<PrintJob>(), HostOffline: false);
        }

        // Only the display fields and the default template id are projected; when the ticket type
        // is missing, ticketType is null and every value taken from it below becomes null too.
        var ticketType = await db.TicketTypes.AsNoTracking()
            .Where(tt => tt.Id == ticket.TicketTypeId)
            .Select(tt => new
            {
                tt.NameAr, tt.NameEn, tt.Code, tt.Color,
                tt.DefaultPrintTemplateId,
            })
            .FirstOrDefaultAsync(ct);

        var preferredTemplateId = ticketType?.DefaultPrintTemplateId;
        // The ticket type's own template counts only if it belongs to this tenant and is active;
        // with no type or no preferred id, no query runs and the default lookup below decides.
        var template = preferredTemplateId is Guid tid
            ? await db.PrintTemplates
                .AsNoTracking()
                .Where(t => t.Id == tid
                         && t.TenantId == tenantId
                         && t.IsActive)
                .FirstOrDefaultAsync(ct)
            : null;

        if (template is null)
        {
            // Fallback to the tenant's active default "Receipt" template; with no ordering, if
            // several rows qualify, whichever the database returns first is used.
            template = await db.PrintTemplates
                .AsNoTracking()
                .Where(t => t.TenantId == tenantId
                         && t.TemplateType == "Receipt"
                         && t.IsDefault
                         && t.IsActive)
                .FirstOrDefaultAsync(ct);
        }

        if (template is null)
        {
            logger.LogWarning("No receipt template (type-specific or default) found for tenant {TenantId}, skipping print for ticket {TicketId}",
                tenantId, ticketId);
            return new ReceiptPrintResult(ReceiptPrintOutcome.NoTemplate, Array.Empty<PrintJob>(), HostOffline: false);
        }

        // Branding, cashier name and lots feed only the JSON payload; a missing user profile
        // leaves cashierName null in the payload rather than stopping the print.
        var branding = await ReceiptBranding.LoadAsync(db, tenantId, branchId, ct);

        var cashierName = await db.UserProfiles
            .AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => u.FullName)
            .FirstOrDefaultAsync(ct);

        var lotsByLine = await ReceiptLots.LoadAsync(db, ticket, ct);

        // isCopy travels only inside the payload for the template to mark a reprint; the job row
        // itself is built the same way for an original and a copy.
        var ticketData = BuildReceiptDataJson(
            ticket,
            branding.BusinessName,
            branding.BranchName,
            branding.BranchAddress,
            branding.BranchPhone,
            branding.TaxId,
            cashierName,
            ticketType?.NameAr,
            ticketType?.NameEn,
            ticketType?.Code,
            ticketType?.Color,
            branding.ReceiptFooter,
            branding.LogoUrl,
            isCopy,
            lotsByLine);

        var createdJobs = new List<PrintJob>(capacity: 1);

        // The job's terminalId is the host key derived from the printer's HostId, the same key
        // used for the push decision below; receipt jobs get priority 0, kitchen and slip jobs get
        // 1.
        var receiptJob = PrintJob.Create(
            tenantId: tenantId,
            branchId: branchId,
            printerId: printer.Id,
            templateId: template.Id,
            ticketId: ticketId,
            terminalId: DeviceHostIds.ForPrinter(printer.HostId),
            status: "Queued",
            dataJson: ticketData,
            priority: 0,
            createdByUserId: userId,
            originTerminalId: terminalId);
        // The job is added before the push so the later change to "Sent" lands on this tracked
        // entity and is written together with the insert.
        db.PrintJobs.Add(receiptJob);
        createdJobs.Add(receiptJob);

        // For a server-hosted printer this key equals "server", which is the value the push
        // condition below excludes.
        var hostKey = DeviceHostIds.ForPrinter(printer.HostId);

        // The server host and a terminal-scoped host pick their jobs up
        // themselves; only the remaining hosts are pushed to.
        var scopedToTerminal = DeviceHostIds.IsTerminal(printer.HostId, out _);

        // A terminal-scoped job whose terminal is not registered for this
        // tenant cannot be reached right now.
        var hostOffline = scopedToTerminal
            && hosts is not null
            && hosts.GetForTenant(hostKey, tenantId) is null;

        // Only hosts that are neither the server nor a terminal are pushed to; for the others the
        // job stays "Queued" for them to collect. Because hostOffline is computed only for
        // terminal hosts, a pushed or server job always reports false.
        if (hostKey != "server" && !scopedToTerminal)
        {
            try
            {
                // The message carries the template content and the printer's paper width, cutter
                // and drawer settings, so the host has everything it needs to print this job.
                await printNotificationService.SendPrintJobAsync(
                    tenantId,
                    printer.HostId,
                    new PrintJobMessage(
                        PrintJobId: receiptJob.Id,
                        TemplateContent: template.Content,
                        DataJson: ticketData,
                        PrinterName: printer.Name,
                        PaperWidthMm: printer.PaperWidth,
                        HasCutter: printer.HasCutter,
                        HasCashDrawer: printer.HasCashDrawer),
                    ct);
                // Status and SentAt change only after SendPrintJobAsync returns; when it throws,
                // the job keeps "Queued" and no SentAt.
                receiptJob.Status = "Sent";
                receiptJob.SentAt = DateTime.UtcNow;
            }
            catch (Exception pushEx)
            {
                // Push failures, including a cancellation raised through ct, are logged and
                // swallowed, so the caller still gets Enqueued and the host's polling can pick the
                // job up.
                logger.LogWarning(pushEx,
                    "Failed to push print job {PrintJobId} to host {HostId}, job will remain queued for polling",
                    receiptJob.Id, printer.HostId);
            }
        }

        logger.LogInformation(
            "Created receipt print job on {PrinterId} for ticket {TicketId}",
            printer.Id, ticketId);

        // hostOffline is true only for a terminal-scoped printer whose terminal the registry does
        // not know for this tenant, and only when a registry was passed in.
        return new ReceiptPrintResult(ReceiptPrintOutcome.Enqueued, createdJobs, hostOffline);
    }

    /// <summary>
    /// Maps an executor outcome onto the enqueue contract both tenant-admin callers
    /// already understand. Only the categories they branch on are distinguished;
    /// every other non-enqueued category folds into <see cref="ReceiptPrintOutcome.NoActivePrinter"/>.
    /// </summary>
    public static ReceiptPrintResult ToReceiptResult(PrintDocumentOutcome outcome) => outcome.Status switch
    {
        PrintDocumentStatus.PrintingDisabled
            => new ReceiptPrintResult(ReceiptPrintOutcome.PrintingDisabled, Array.Empty<PrintJob>(), false),
        PrintDocumentStatus.TicketNotFound
            => new ReceiptPrintResult(ReceiptPrintOutcome.TicketNotFound, Array.Empty<PrintJob>(), false),
        PrintDocumentStatus.DocumentNotFound
            => new ReceiptPrintResult(ReceiptPrintOutcome.NoActivePrinter, Array.Empty<PrintJob>(), false),
        _ when outcome.Jobs.Count > 0
            => new ReceiptPrintResult(ReceiptPrintOutcome.Enqueued, outcome.Jobs, outcome.HostOffline),
        // Nothing enqueued: a missing template is reported before a missing printer.
        _ when outcome.Problems.Any(p => p.Kind == PrintDocumentProblemKind.NoTemplate)
            => new ReceiptPrintResult(ReceiptPrintOutcome.NoTemplate, Array.Empty<PrintJob>(), false),
        _ => new ReceiptPrintResult(ReceiptPrintOutcome.NoActivePrinter, Array.Empty<PrintJob>(), false),
    };

    /// <summary>
    /// Public so the customer-display endpoint can render an identical ticket
    /// snapshot without duplicating the shape.
    /// </summary>
    public static string BuildReceiptDataJson(
        Alnerio.Domain.POS.Aggregates.Ticket ticket,
        string businessName,
        string branchName,
        string branchAddress,
        string branchPhone,
        string taxId,
        string cashierName,
        string? ticketTypeNameAr,
        string? ticketTypeNameEn,
        string? ticketTypeCode,
        string? ticketTypeColor,
        string? receiptFooter = null,
        string? logoUrl = null,
        bool isCopy = false,
        IReadOnlyDictionary<Guid, IReadOnlyList<TicketItemBatchData>>? lotsByLine = null,
        PrintPayloadNames? names = null,
        bool isPreBill = false,
        bool isVoided = false,
        bool opensDrawer = true)
    {
        // PrintPayloadNames.None lets callers omit names; the department, terminal and document
        // name keys then take their values from that instance.
        names ??= PrintPayloadNames.None;

        // The settling payment the change is shown for.
        var settling = Alnerio.Domain.POS.PaymentChange.SettlingPayment(ticket.Payments);

        // The anonymous object's property names become the JSON keys templates render from, so
        // renaming one changes what a template can read. The nested item, payment and calculation
        // sequences are lazy and are only evaluated during serialization. The ticket-level
        // changeAmount comes from SettlingChange, while each payment row shows change only through
        // ShownChange against the settling payment, so change appears once.
        var data = new
        {
            ticketNumber = ticket.TicketNumber,
            ticketId = ticket.Id,
            displayNumber = ticket.DisplayNumber,

            departmentId = ticket.DepartmentId,
            departmentNameAr = names.DepartmentNameAr,
            departmentNameEn = names.DepartmentNameEn,
            terminalName = names.TerminalName,
            documentName = names.DocumentName,

            state = ticket.State,
            businessName,
            branchName,
            branchAddress,
            branchPhone,
            taxId,
            cashierName,
            receiptFooter,
            logoUrl,
            isCopy,
            isPreBill,
            isVoided,
            opensDrawer,

            subtotal = ticket.Subtotal,
            totalTax = ticket.TotalTax,
            totalDiscount = ticket.TotalDiscount,
            grandTotal = ticket.GrandTotal,
            totalPaid = ticket.TotalPaid,
            changeAmount = Alnerio.Domain.POS.PaymentChange.SettlingChange(ticket.Payments),
            remainingBalance = ticket.RemainingBalance,
            currency = ticket.Currency,

            createdAt = ticket.CreatedAt,
            closedAt = ticket.ClosedAt,

            customerId = ticket.CustomerId,
            customerName = ticket.CustomerName,

            ticketTypeId = ticket.TicketTypeId,
            ticketTypeNameAr,
            ticketTypeNameEn,
            ticketTypeCode,
            ticketTypeColor,

            scheduledAt = ticket.Details.ScheduledAt,
            deliveryAddress = ticket.Details.DeliveryAddress,

            items = ticket.OrderLines.Select(o => new
            {
                productNameAr = o.ProductNameAr,
                productNameEn = o.ProductNameEn,
                unitPrice = o.UnitPrice,
                quantity = o.Quantity,
                unitCode = o.UnitCode,
                modifierTotal = o.ModifierTotal,
                totalPrice = o.TotalPrice,
                // The per-line discount, with the same name the checkout
                // slip gives it.
                lineDiscount = o.LineDiscount,
                notes = o.Notes,
                timedMinutes = o.TimedMinutes,
                isVoided = o.State == "Voided",
                batches = LotsFor(o, lotsByLine),
                recipeCustomizations = o.RecipeCustomizations.Select(c => new
                {
                    originalNameAr = c.OriginalNameAr,
                    originalNameEn = c.OriginalNameEn,
                    action = (int)c.Action,
                    substituteNameAr = c.SubstituteNameAr,
                    substituteNameEn = c.SubstituteNameEn,
                    priceAdjustment = c.PriceAdjustment,
                }),
                modifiers = o.Modifiers.Select(m => new
                {
                    nameAr = m.NameAr,
                    nameEn = m.NameEn,
                    priceAdjustment = m.PriceAdjustment,
                }),
            }),
            payments = ticket.Payments.Select(p => new
            {
                methodName = p.PaymentMethodName,
                amount = p.Amount,
                // The change belongs to the ticket's settling tender only, so it
                // is not printed again on every other tender row.
                changeAmount = Alnerio.Domain.POS.PaymentChange.ShownChange(p, settling),
                paymentType = p.PaymentType,
                paidAt = p.PaidAt,
            }),
            calculations = ticket.Calculations
                // Taxes closest to the items first, fees etc. after — matches
                // the order the write path (CalculationApplicator) applies them in.
                .OrderBy(c => c.IsTax)
                .ThenBy(c => c.Amount >= 0m)
                .ThenBy(c => c.SortOrder)
                .Select(c => new { c.NameAr, c.NameEn, c.Amount, c.IsTax, c.SortOrder }),
            entities = ticket.EntityLinks.Select(e => new
            {
                entityTypeName = e.EntityTypeName,
                entityName = e.EntityName,
            }),
            tags = ticket.Tags.Select(t => new { t.Name, t.Value }),
        };

        // The camelCase policy rewrites keys taken straight from member names, such as NameAr,
        // IsTax and SortOrder in calculations and Name and Value in tags, into nameAr, isTax,
        // sortOrder, name and value, matching the hand-written keys; keys already in camelCase are
        // unchanged.
        return JsonSerializer.Serialize(data, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    // The lots a line was taken from, as recorded for it; a line with no
    // recorded lots falls back to its own single batch, and a line that never
    // knew a lot lists none.
    private static IReadOnlyList<TicketItemBatchData> LotsFor(
        Alnerio.Domain.POS.Entities.OrderLine line,
        IReadOnlyDictionary<Guid, IReadOnlyList<TicketItemBatchData>>? lotsByLine)
    {
        // A line found in the map returns its recorded list even if that list is empty, so the
        // BatchNumber fallback applies only to lines absent from the map or when no map is given.
        if (lotsByLine is not null && lotsByLine.TryGetValue(line.Id, out var lots))
            return lots;

        // No recorded lots: BatchNumber is then the line's single lot, and the
        // expiry stamped beside it is that lot's.
        if (!string.IsNullOrEmpty(line.BatchNumber))
            return [new TicketItemBatchData
            {
                // Example: a line with BatchNumber set and no map entry yields a one-element list
                // holding that number and the line's BatchExpiryDate, which may itself be null.
                BatchNumber = line.BatchNumber,
                ExpiryDate = line.BatchExpiryDate,
            }];

        // With neither recorded lots nor a batch number the result is an empty array, so every
        // item in the payload still has a batches array.
        return Array.Empty<TicketItemBatchData>();
    }

    // The instruction slips. They carry what a kitchen/bar/station acts on:
    // the ticket reference, the lines, their modifiers and notes. No customer
    // and no payments belong on one.
    public static string BuildKitchenTicketDataJson(
        int ticketNumber,
        DateTime createdAt,
        IReadOnlyList<OrderLine> lines,
        string? entityTypeName,
        string? entityName,
        string? displayNumber = null,
        Guid? ticketId = null,
        Guid? departmentId = null,
        PrintPayloadNames? names = null,
        bool isVoided = false)
    {
        // Same default as the receipt builder: omitted names fall back to PrintPayloadNames.None
        // for the department, terminal and document keys.
        names ??= PrintPayloadNames.None;

        // isCopy is always false from this builder. Line prices and modifier totals are still
        // carried for the template, while customer and payment keys are left out. entities is an
        // empty array when entityName is null; otherwise it holds one entry whose type name
        // defaults to "".
        var data = new
        {
            ticketNumber,
            isVoided,
            // Carried so the ticket can be resolved without scanning the JSON
            // for its number.
            ticketId,
            displayNumber = displayNumber ?? string.Empty,
            departmentId,
            departmentNameAr = names.DepartmentNameAr,
            departmentNameEn = names.DepartmentNameEn,
            terminalName = names.TerminalName,
            documentName = names.DocumentName,
            createdAt,
            isCopy = false,
            items = lines.Select(l => new
            {
                productNameAr = l.ProductNameAr,
                productNameEn = l.ProductNameEn,
                unitPrice = l.UnitPrice,
                quantity = l.Quantity,
                unitCode = l.UnitCode,
                modifierTotal = l.ModifierTotal,
                totalPrice = l.TotalPrice,
                notes = l.Notes,
                recipeCustomizations = l.RecipeCustomizations.Select(c => new
                {
                    originalNameAr = c.OriginalNameAr,
                    originalNameEn = c.OriginalNameEn,
                    action = (int)c.Action,
                    substituteNameAr = c.SubstituteNameAr,
                    substituteNameEn = c.SubstituteNameEn,
                    priceAdjustment = c.PriceAdjustment,
                }),
                modifiers = l.Modifiers.Select(m => new
                {
                    nameAr = m.NameAr,
                    nameEn = m.NameEn,
                    priceAdjustment = m.PriceAdjustment,
                }),
            }),
            entities = entityName is null
                ? Array.Empty<object>()
                : new[] { new { entityTypeName = entityTypeName ?? "", entityName } },
        };

        // The same camelCase policy as the receipt payload, so shared keys such as items,
        // modifiers and recipeCustomizations look identical to a template.
        return JsonSerializer.Serialize(data, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    /// <summary>
    /// Routes kitchen tickets to the printers configured for the items'
    /// categories: one job per kitchen printer, plus an instruction slip on the
    /// receipt printer for the lines whose category has a slip route.
    /// </summary>
    public static async Task PrintKitchenTicketsAsync(
        Guid tenantId,
        Guid branchId,
        Guid ticketId,
        Guid userId,
        Guid? terminalId,
        IReadOnlyList<Alnerio.Domain.POS.Entities.OrderLine> sentLines,
        ITenantDbContext db,
        IPrintNotificationService printNotificationService,
        ILogger logger,
        CancellationToken ct)
    {
        // An empty send returns before any database query runs.
        if (sentLines.Count == 0) return;

        // Same flag rule as the legacy receipt path: with no "Printing" row the tenant counts as
        // disabled and nothing is routed.
        if (!await db.FeatureFlags.AsNoTracking()
                .Where(f => f.TenantId == tenantId && f.FeatureName == "Printing")
                .Select(f => f.IsEnabled)
                .FirstOrDefaultAsync(ct))
        {
            logger.LogDebug("Printing feature disabled for tenant {TenantId}, skipping kitchen print for ticket {TicketId}",
                tenantId, ticketId);
            return;
        }

        // Each distinct product maps to its nullable category id; duplicate product ids are
        // removed first, so ToDictionaryAsync gets unique keys.
        var productIds = sentLines.Select(l => l.ProductId).Distinct().ToList();
        var productCategory = await db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.CategoryId })
            .ToDictionaryAsync(p => p.Id, p => p.CategoryId, ct);

        // GetValueOrDefault yields null for a product that was not found, and Where drops those
        // together with products that have no category, so such lines never reach any printer.
        var categoryIds = sentLines
            .Select(l => productCategory.GetValueOrDefault(l.ProductId))
            .Where(c => c.HasValue).Select(c => c!.Value)
            .ToHashSet();

        // With no categorised line there is nothing any route could match, so routings are not
        // even queried.
        if (categoryIds.Count == 0)
        {
            logger.LogDebug("No sent lines have a category assigned on ticket {TicketId}, skipping kitchen print", ticketId);
            return;
        }

        // Routes of every format are loaded in one query and split below by PrintFormat into
        // kitchen routes and slip routes.
        var routings = await db.PrinterRoutings.AsNoTracking()
            .Where(r => r.TenantId == tenantId && categoryIds.Contains(r.CategoryId))
            .ToListAsync(ct);

        if (routings.Count == 0)
        {
            logger.LogDebug("No printer routings configured for ticket {TicketId} categories, skipping", ticketId);
            return;
        }

        // Which print targets this tenant can actually use.
        var discovered = await PrinterUsability.LoadAsync(db, tenantId, ct);

        // Only KitchenTicket routes choose station printers; Receipt-format routes are treated as
        // slip routes further down.
        var kitchenRoutings = routings
            .Where(r => r.PrintFormat == PrintFormat.KitchenTicket)
            .ToList();

        var kitchenPrinterIds = kitchenRoutings
            .Select(r => r.PrinterId)
            .Distinct()
            .ToList();

        // The printer query is skipped when no kitchen route exists. Printers outside this tenant
        // and branch are filtered out, so a route pointing at one finds no candidate and is
        // ignored.
        var kitchenPrinters = kitchenPrinterIds.Count == 0
            ? new List<Alnerio.Domain.Printing.Entities.Printer>()
            : await db.Printers.AsNoTracking()
                .Where(p => p.TenantId == tenantId && p.BranchId == branchId && kitchenPrinterIds.Contains(p.Id))
                .ToListAsync(ct);

        // Each candidate carries the tenant's switch on the printer and whether
        // it is a usable target at all.
        var candidates = kitchenPrinters.ToDictionary(
            p => p.Id,
            p => new PrinterRoutingChoice.Candidate(
                p.Id,
                p.Name,
                p.IsActive,
                PrinterUsability.ReasonFor(p, discovered) is null));

        // A category could legitimately have more than one kitchen route (e.g. one
        // printer per station). Pick one deterministically, and only an active one.
        var categoryToKitchenPrinter = new Dictionary<Guid, Guid>();
        // Example: category Drinks routed to bar printers A and B passes both candidates to Pick;
        // the result is used only if it is active, and an inactive or absent pick leaves Drinks
        // with no kitchen printer.
        foreach (var group in kitchenRoutings.GroupBy(r => r.CategoryId))
        {
            // Routes whose printer was not loaded are dropped before Pick, which can therefore
            // receive an empty sequence and return null.
            var pick = PrinterRoutingChoice.Pick(
                group.Select(r => candidates.TryGetValue(r.PrinterId, out var c) ? c : (PrinterRoutingChoice.Candidate?)null)
                     .Where(c => c is not null)
                     .Select(c => c!.Value));
            // Usability reaches Pick inside each candidate; this check itself looks only at
            // IsActive on the returned pick.
            if (pick is { IsActive: true })
                categoryToKitchenPrinter[group.Key] = pick.Value.PrinterId;
        }

        // Slip routes. A legacy printer keeps the implicit slip until it is
        // differentiated, so old tenants do not silently lose slips on upgrade.
        var slipRoutings = routings
            .Where(r => r.PrintFormat == PrintFormat.Receipt)
            .ToList();
        // SlipRouteRule decides, for each Receipt-format route, whether it turns the slip on,
        // given the legacy printers it reports as live; a category joins the slip set if any of
        // its routes qualifies.
        var liveLegacySlipPrinters = await SlipRouteRule.LivePrintersAsync(db, tenantId, slipRoutings, ct);
        var slipCategories = slipRoutings
            .Where(r => SlipRouteRule.TurnsSlipOn(r, liveLegacySlipPrinters))
            .Select(r => r.CategoryId)
            .ToHashSet();

        // Lines whose category has a slip route go, as an instruction slip, to
        // the receipt printer.
        var unroutedLines = sentLines
            .Where(l => productCategory.GetValueOrDefault(l.ProductId) is Guid c
                        && slipCategories.Contains(c))
            .ToList();

        // The operating terminal's own printer first, else the branch's default.
        Alnerio.Domain.Printing.Entities.Printer? slipFallbackPrinter = unroutedLines.Count > 0
            ? await ReceiptPrinterResolver.ResolveAsync(db, tenantId, branchId, terminalId, ct)
            : null;

        // A resolved printer that cannot print takes no slip either.
        if (unroutedLines.Count > 0 && slipFallbackPrinter is null)
            logger.LogWarning(
                "No receipt printer for the slip on send of ticket {TicketId}: till {TerminalId} has none and branch {BranchId} has no usable default; the slip is not printed",
                ticketId, terminalId, branchId);
        else if (slipFallbackPrinter is not null)
        {
            // Usability is judged against the same discovered targets used for kitchen candidates,
            // and a non-null reason is what disqualifies the printer.
            var reason = PrinterUsability.ReasonFor(slipFallbackPrinter, discovered);
            if (reason is not null)
            {
                logger.LogWarning(
                    "The slip on send of ticket {TicketId} resolved to printer {PrinterId} ({PrinterName}), which cannot print ({Reason}); the slip is not printed",
                    ticketId, slipFallbackPrinter.Id, slipFallbackPrinter.Name, reason);
                // Clearing the printer means no slip job is planned, and the receipt template,
                // branding and calculations below are never loaded.
                slipFallbackPrinter = null;
            }
        }

        // Each planned job is a printer, a format and its lines. A line can appear in both a
        // kitchen job and the slip when its category has both kinds of route.
        var printJobsToSend = new List<(Alnerio.Domain.Printing.Entities.Printer Printer, Alnerio.Domain.Printing.Enums.PrintFormat Format, List<Alnerio.Domain.POS.Entities.OrderLine> Lines)>();

        // Every key looked up below comes from categoryToKitchenPrinter, whose values were all
        // taken from loaded kitchen printers, so this indexer cannot miss.
        var printerById = kitchenPrinters.ToDictionary(p => p.Id);

        // Lines are grouped by the chosen printer, not by category, so categories sharing a
        // printer share one job; for example, Drinks and Desserts both picked to printer A give
        // one job on A with both sets of lines. The indexer and null-forgiving access in the key
        // selector hold because the Where already found a mapped category for each line.
        foreach (var group in sentLines
            .Where(l => productCategory.GetValueOrDefault(l.ProductId) is Guid c
                        && categoryToKitchenPrinter.ContainsKey(c))
            .GroupBy(l => categoryToKitchenPrinter[productCategory[l.ProductId]!.Value]))
        {
            printJobsToSend.Add((printerById[group.Key], PrintFormat.KitchenTicket, group.ToList()));
        }

        if (slipFallbackPrinter is not null)
        {
            // unroutedLines is non-empty here, because the slip printer is resolved only when slip
            // lines exist.
            printJobsToSend.Add((slipFallbackPrinter, PrintFormat.Receipt, unroutedLines));
        }

        // Reached when no category picked an active kitchen printer and no usable slip printer
        // remained, so no job is created.
        if (printJobsToSend.Count == 0)
        {
            logger.LogDebug("No lines resolved to a routed printer on ticket {TicketId}", ticketId);
            return;
        }

        // One kitchen template serves every kitchen job, with an active default preferred over
        // other active ones; with none, jobs are still created with a null template id and pushed
        // with empty content.
        var template = await db.PrintTemplates
            .AsNoTracking()
            .Where(t => t.TenantId == tenantId
                     && t.TemplateType == "KitchenTicket"
                     && t.IsActive)
            .OrderByDescending(t => t.IsDefault)
            .FirstOrDefaultAsync(ct);

        // The instruction slip prints on a receipt template with the branch's
        // header; both are loaded only when a slip is printed at all.
        var hasSlip = slipFallbackPrinter is not null;
        Alnerio.Domain.Printing.Entities.PrintTemplate? receiptTemplate = null;
        ReceiptBranding? branding = null;
        // hasSlip is true exactly when a Receipt job was planned, which is what lets the slip
        // branch below use branding with the null-forgiving operator.
        if (hasSlip)
        {
            // The template named "__test_print__" is excluded and a default is preferred; if
            // nothing matches, the slip job is still created with no template.
            receiptTemplate = await db.PrintTemplates
                .AsNoTracking()
                .Where(t => t.TenantId == tenantId
                         && t.TemplateType == "Receipt"
                         && t.IsActive
                         && t.Name != "__test_print__")
                .OrderByDescending(t => t.IsDefault)
                .FirstOrDefaultAsync(ct);
            branding = await ReceiptBranding.LoadAsync(db, tenantId, branchId, ct);
        }

        // Only the header fields the payloads need are read. Because this runs after planning, a
        // ticket deleted in the meantime ends the call before any job is added.
        var ticketHeader = await db.Tickets.AsNoTracking()
            .Where(t => t.Id == ticketId)
            .Select(t => new { t.TicketNumber, t.DisplayNumber, t.CreatedAt, t.Currency, t.Subtotal })
            .FirstOrDefaultAsync(ct);

        if (ticketHeader is null)
        {
            logger.LogWarning("Ticket {TicketId} vanished before kitchen print; skipping", ticketId);
            return;
        }

        // Only one entity link is printed; with several, FirstOrDefaultAsync without ordering
        // returns whichever the database yields first.
        var entityLink = await db.TicketEntityLinks.AsNoTracking()
            .Where(e => e.TicketId == ticketId)
            .Select(e => new { e.EntityTypeName, e.EntityName })
            .FirstOrDefaultAsync(ct);

        // Calculations are read only when a slip prints, because only the slip shares them out;
        // kitchen payloads carry none.
        var ticketCalculations = hasSlip
            ? await db.TicketCalculations.AsNoTracking()
                .Where(c => c.TicketId == ticketId)
                .ToListAsync(ct)
            : new List<Alnerio.Domain.POS.Entities.TicketCalculation>();

        // Jobs are created and pushed one at a time in plan order: the kitchen groups first, then
        // the slip last.
        foreach (var (printer, format, lines) in printJobsToSend)
        {
            Alnerio.Domain.Printing.Entities.PrintTemplate? jobTemplate;
            string ticketData;

            if (format == PrintFormat.KitchenTicket)
            {
                jobTemplate = template;

                // departmentId and names are not passed, so their keys take the builder's defaults
                // of null and PrintPayloadNames.None.
                ticketData = BuildKitchenTicketDataJson(
                    ticketHeader.TicketNumber,
                    ticketHeader.CreatedAt,
                    lines,
                    entityLink?.EntityTypeName,
                    entityLink?.EntityName,
                    // Printed under the customer's receipt number so the station
                    // and the receipt share one identification.
                    displayNumber: ticketHeader.DisplayNumber,
                    ticketId: ticketId);
            }
            else
            {
                jobTemplate = receiptTemplate;

                // branding cannot be null here: this branch runs only for the Receipt job, and
                // that job exists only when hasSlip caused branding to load.
                ticketData = BuildRoutedReceiptDataJson(
                    ticketNumber: ticketHeader.TicketNumber,
                    createdAt: ticketHeader.CreatedAt,
                    lines: lines,
                    entityTypeName: entityLink?.EntityTypeName,
                    entityName: entityLink?.EntityName,
                    displayNumber: ticketHeader.DisplayNumber,
                    ticketId: ticketId,
                    currency: ticketHeader.Currency,
                    branding: branding!,
                    ticketSubtotal: ticketHeader.Subtotal,
                    ticketCalculations: ticketCalculations);
            }

            // A ScopedToServer printer gets the host key for null instead of its own HostId, so
            // its job is addressed to whatever host ForPrinter assigns to null.
            var job = PrintJob.Create(
                tenantId: tenantId,
                branchId: branchId,
                printerId: printer.Id,
                templateId: jobTemplate?.Id,
                ticketId: ticketId,
                terminalId: DeviceHostIds.ForPrinter(printer.ScopedToServer ? null : printer.HostId),
                status: "Queued",
                dataJson: ticketData,
                priority: 1,
                createdByUserId: userId,
                originTerminalId: terminalId);
            db.PrintJobs.Add(job);

            // The server host and terminal-scoped hosts pick their jobs up
            // themselves; every other host is pushed to, and its polling loop is
            // only the safety net.
            if (!printer.ScopedToServer
                && !string.IsNullOrEmpty(printer.HostId)
                && DeviceHostIds.ForPrinter(printer.HostId) != "server"
                && !DeviceHostIds.IsTerminal(printer.HostId, out _))
            {
                // Unlike the legacy receipt path, a ScopedToServer printer or an empty HostId also
                // rules out a push.
                try
                {
                    await printNotificationService.SendPrintJobAsync(
                        tenantId,
                        printer.HostId,
                        new PrintJobMessage(
                            PrintJobId: job.Id,
                            TemplateContent: jobTemplate?.Content ?? string.Empty,
                            DataJson: ticketData,
                            PrinterName: printer.Name,
                            PaperWidthMm: printer.PaperWidth,
                            HasCutter: printer.HasCutter,
                            HasCashDrawer: printer.HasCashDrawer),
                        ct);
                    // Marked "Sent" only once the push returns; a failure leaves the job "Queued"
                    // for the host's polling loop.
                    job.Status = "Sent";
                    job.SentAt = DateTime.UtcNow;
                }
                catch (Exception pushEx)
                {
                    // Swallowing the exception lets the remaining planned jobs still be created
                    // and pushed when one host fails.
                    logger.LogWarning(pushEx,
                        "Failed to push kitchen print job {PrintJobId} to host {HostId}; job remains queued",
                        job.Id, printer.HostId);
                }
            }
        }

        // Sum(_ => 1) is the job count. Example: kitchen jobs on A and B plus a slip on B log 3
        // jobs across 2 printers.
        logger.LogInformation("Enqueued {Count} routed print job(s) for ticket {TicketId} across {PrinterCount} printer(s)",
            printJobsToSend.Sum(_ => 1),
            ticketId,
            printJobsToSend.Select(j => j.Printer.Id).Distinct().Count());
    }

    /// <summary>
    /// Builds the ticket-data payload for a routed receipt slip. The shape is
    /// similar to <see cref="BuildReceiptDataJson"/>, but the ticket-level
    /// calculations are shared out by the slip lines' part of the ticket
    /// subtotal.
    /// </summary>
    /// <param name="ticketId">
    /// The ticket the slip belongs to, carried so it can be resolved without
    /// scanning the JSON payload for its number.
    /// </param>
    public static string BuildRoutedReceiptDataJson(
        int ticketNumber,
        DateTime createdAt,
        IReadOnlyList<Alnerio.Domain.POS.Entities.OrderLine> lines,
        string? entityTypeName,
        string? entityName,
        string? displayNumber,
        Guid ticketId,
        string currency,
        ReceiptBranding branding,
        decimal ticketSubtotal = 0m,
        IReadOnlyCollection<Alnerio.Domain.POS.Entities.TicketCalculation>? ticketCalculations = null,
        Guid? departmentId = null,
        PrintPayloadNames? names = null,
        bool? orderSlipTemplateChosen = null)
    {
        names ??= PrintPayloadNames.None;
        // The slip lines' TotalPrice sum is the slip's own subtotal and the base for its share of
        // the ticket.
        var itemTotal = lines.Sum(l => l.TotalPrice);
        // Example: a ticket subtotal of 200 and slip lines totalling 50 give a share of 0.25. A
        // subtotal of zero or below gives share 0, so every calculation rounds to zero and is
        // dropped.
        var share = ticketSubtotal > 0 ? itemTotal / ticketSubtotal : 0m;

        // The ticket-level calculations, each shared out by this slip's part of
        // the ticket subtotal; rows that round to nothing are dropped.
        var taxes = ticketCalculations ?? Array.Empty<Alnerio.Domain.POS.Entities.TicketCalculation>();

        // Rows are ordered non-tax before tax, negative before non-negative within each group,
        // then by SortOrder. Each amount is scaled by the share and rounded to 2 places with
        // halves away from zero; with share 0.25, a 30.00 tax becomes 7.50, while a 0.01 fee
        // becomes 0.0025, rounds to 0.00 and is removed.
        var shownAccounts = taxes
            .OrderBy(c => c.IsTax)
            .ThenBy(c => c.Amount >= 0m)
            .ThenBy(c => c.SortOrder)
            .Select(c => new
            {
                nameAr = c.NameAr,
                nameEn = c.NameEn,
                amount = Math.Round(c.Amount * share, 2, MidpointRounding.AwayFromZero),
                isTax = c.IsTax,
                sortOrder = c.SortOrder,
            })
            .Where(c => c.amount != 0m)
            .ToList();

        // Continuing the example with a non-tax +5.00 row (1.25) and a non-tax −20.00 row (−5.00):
        // totalTax is 7.50, totalDiscount is −5.00, and a positive non-tax row counts toward
        // neither but is still included in the grand total.
        var totalAdditions = shownAccounts.Where(c => c.isTax).Sum(c => c.amount);
        var totalAddedFees = shownAccounts.Where(c => !c.isTax && c.amount < 0m).Sum(c => c.amount);
        // The grand total is the slip items plus every kept row: 50 + 7.50 + 1.25 − 5.00 = 53.75
        // in the example.
        var customerCharged = itemTotal + shownAccounts.Sum(c => c.amount);

        // totalPaid is set equal to grandTotal, and calculations holds the scaled rows, not the
        // ticket's full amounts. orderSlipTemplateChosen maps as follows: null gives known false
        // and missing false, true gives known true and missing false, and false makes both true.
        var data = new
        {
            ticketNumber = ticketNumber,
            ticketId = ticketId,
            displayNumber = displayNumber ?? string.Empty,

            departmentId = departmentId,
            departmentNameAr = names.DepartmentNameAr,
            departmentNameEn = names.DepartmentNameEn,
            terminalName = names.TerminalName,
            documentName = names.DocumentName,

            createdAt = createdAt,
            isCopy = false,
            orderSlipTemplateKnown = orderSlipTemplateChosen.HasValue,
            orderSlipTemplateMissing = orderSlipTemplateChosen == false,

            businessName = branding.BusinessName,
            branchName = branding.BranchName,
            branchAddress = branding.BranchAddress,
            branchPhone = branding.BranchPhone,
            taxId = branding.TaxId,
            logoUrl = branding.LogoUrl,

            subtotal = itemTotal,
            totalTax = totalAdditions,
            totalDiscount = totalAddedFees,
            grandTotal = customerCharged,
            totalPaid = customerCharged,
            currency = currency,

            calculations = shownAccounts,

            items = lines.Select(l => new
            {
                productNameAr = l.ProductNameAr,
                productNameEn = l.ProductNameEn,
                unitPrice = l.UnitPrice,
                quantity = l.Quantity,
                unitCode = l.UnitCode,
                modifierTotal = l.ModifierTotal,
                totalPrice = l.TotalPrice,
                // Carried so the slip says what a line was sold for.
                lineDiscount = l.LineDiscount,
                notes = l.Notes,
                timedMinutes = l.TimedMinutes,
                recipeCustomizations = l.RecipeCustomizations.Select(c => new
                {
                    originalNameAr = c.OriginalNameAr,
                    originalNameEn = c.OriginalNameEn,
                    action = (int)c.Action,
                    substituteNameAr = c.SubstituteNameAr,
                    substituteNameEn = c.SubstituteNameEn,
                    priceAdjustment = c.PriceAdjustment,
                }),
                modifiers = l.Modifiers.Select(m => new
                {
                    nameAr = m.NameAr,
                    nameEn = m.NameEn,
                    priceAdjustment = m.PriceAdjustment,
                }),
            }),

            entities = entityName is null
                ? Array.Empty<object>()
                : new[] { new { entityTypeName = entityTypeName ?? "", entityName } },
        };

        // The policy leaves these keys unchanged, since every name in this payload, the scaled
        // calculation rows included, is already written in camelCase.
        return JsonSerializer.Serialize(data, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        });
    }
}
