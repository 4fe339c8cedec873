/*
 * Registers the printing HTTP API as minimal-API routes under one authorized group. Most handlers
 * turn route values, query strings and JSON bodies into commands or queries, send them through
 * ISender, and wrap the result in an ApiResponse envelope. Creations return 201 with a Location
 * built from the returned Id, and deletions return 204 with no body. Two job endpoints check
 * permissions inline before dispatching anything. The agent-status route combines live hub
 * presence with a readiness query so the UI can decide whether printing controls should be
 * enabled.
 */
using Alnerio.Api.Hubs;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Printing;
using Alnerio.Application.Printing.Commands;
using Alnerio.Application.Printing.Documents;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Application.Printing.Queries;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Http;

namespace Alnerio.Api.Endpoints;

public static class PrintingEndpoints
{
    /// <summary>
    /// Extension method meant to be called once while building the app. Every route mapped on the
    /// group inherits the /api/printing prefix, the "Printing" tag and RequireAuthorization, so
    /// unauthenticated calls are rejected before any handler body runs.
    /// </summary>
    public static void MapPrintingEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/printing")
            .WithTags("Printing")
            .RequireAuthorization();

        // ── Print-agent connectivity (UI gating) ──
        group.MapGet("/agent-status", async (ICurrentTenantService tenant, ISender sender, IDeviceHostRegistry hosts) =>
        {
            // Hub presence is looked up by the tenant id formatted as a string.
            // PrintAgentPresence.IsConnected then takes that result together with the device host
            // registry and produces the single connected flag.
            var connected = PrintAgentPresence.IsConnected(PrintHub.IsAgentConnected(tenant.TenantId.ToString()), hosts);
            // The readiness query runs after the presence check. Its three flags are flattened
            // beside connected into one anonymous payload, so the client reads all four gates from
            // a single response.
            var readiness = await sender.Send(new GetReceiptPrinterReadinessQuery());
            return Results.Ok(ApiResponse<object>.Ok(new
            {
                connected,
                printingEnabled = readiness.PrintingEnabled,
                hasActiveReceiptPrinter = readiness.HasActiveReceiptPrinter,
                receiptHostOnline = readiness.ReceiptHostOnline,
            }));
        }).WithName("GetPrintAgentStatus");

        // ── Printer Routings ──
        group.MapGet("/routings", async (ISender sender) =>
        {
            var result = await sender.Send(new ListPrinterRoutingsQuery());
            return Results.Ok(ApiResponse<List<Application.Printing.DTOs.PrinterRoutingDto>>.Ok(result));
        }).WithName("ListPrinterRoutings");

        // ── Printing Documents ──
        group.MapGet("/documents", async (ISender sender) =>
        {
            var result = await sender.Send(new ListPrintDocumentsQuery());
            return Results.Ok(ApiResponse<List<PrintDocumentDto>>.Ok(result));
        }).WithName("ListPrintDocuments");

        group.MapGet("/documents/{id:guid}", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new GetPrintDocumentQuery(id));
            return Results.Ok(ApiResponse<PrintDocumentDto>.Ok(result));
        }).WithName("GetPrintDocument");

        // The command is bound straight from the JSON body. The Location header is built from the
        // Id of the DTO the handler returns, so it points at the GET-by-id route above.
        group.MapPost("/documents", async (CreatePrintDocumentCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Created($"/api/printing/documents/{result.Id}", ApiResponse<PrintDocumentDto>.Ok(result));
        }).WithName("CreatePrintDocument");

        // Name, mode, active flag and targets (not the TypeKey / LayoutKind binding).
        group.MapPut("/documents/{id:guid}", async (Guid id, UpdatePrintDocumentRequest request, ISender sender) =>
        {
            // A null Targets is replaced with an empty list, so the command never carries null. A
            // body that omits targets therefore arrives as an empty list, not as "leave
            // unchanged".
            var command = new UpdatePrintDocumentCommand(
                id, request.Name, request.Mode, request.IsActive,
                request.Targets ?? new List<PrintDocumentTargetInput>(),
                request.OncePerSale);
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<PrintDocumentDto>.Ok(result));
        }).WithName("UpdatePrintDocument");

        // Designer preview with optional sample data. Stateless — nothing is written back.
        group.MapPost("/documents/{id:guid}/preview", async (
            Guid id, PreviewPrintDocumentRequest? request, ISender sender) =>
        {
            // The body is nullable, so a POST with no body still previews. Every sample selector
            // is then null and the query relies only on the document id.
            var query = new PreviewPrintDocumentQuery(
                id,
                request?.TicketId,
                request?.BranchId,
                request?.DepartmentId,
                request?.TicketTypeId,
                request?.TerminalId,
                request?.Lines);
            var result = await sender.Send(query);
            return Results.Ok(ApiResponse<PrintDocumentPreviewDto>.Ok(result));
        }).WithName("PreviewPrintDocument");

        group.MapDelete("/documents/{id:guid}", async (Guid id, ISender sender) =>
        {
            // The handler's result is ignored, and the route always answers 204 once the send
            // completes without throwing.
            await sender.Send(new DeletePrintDocumentCommand(id));
            return Results.NoContent();
        }).WithName("DeletePrintDocument");

        // ── Receipt Issues (history of invoice receipts actually printed) ──
        group.MapGet("/receipt-issues", async (ISender sender) =>
        {
            var result = await sender.Send(new ListReceiptIssuesQuery());
            return Results.Ok(ApiResponse<List<ReceiptIssueDto>>.Ok(result));
        }).WithName("ListReceiptIssues");

        group.MapPost("/printers", async (CreatePrinterCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Created($"/api/printing/printers/{result.Id}", ApiResponse<Application.Printing.DTOs.PrinterDto>.Ok(result));
        }).WithName("CreatePrinter");

        group.MapPut("/printers/{id:guid}", async (Guid id, UpdatePrinterRequest request, ISender sender) =>
        {
            // Arguments are positional and must follow the UpdatePrinterCommand constructor order
            // exactly. If that order changes, values that share a type would be swapped with no
            // compile error.
            var command = new UpdatePrinterCommand(id, request.Name, request.DisplayNameAr, request.DisplayNameEn,
                request.PrinterType, request.PaperWidth, request.HasCutter, request.HasCashDrawer,
                request.HostId, request.ConnectionKind, request.ConnectionTarget, request.PrintMode,
                request.IsActive, request.IsDefault, request.DrawerKickPolicy);
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<Application.Printing.DTOs.PrinterDto>.Ok(result));
        }).WithName("UpdatePrinter");

        // Designates the printer's fallback printer. Kept off UpdatePrinter so the
        // ordinary edit path can't clear a fallback by omission.
        group.MapPut("/printers/{id:guid}/fallback", async (Guid id, SetPrinterFallbackRequest request, ISender sender) =>
        {
            // Only FallbackPrinterId is forwarded here. Because UpdatePrinter never carries a
            // fallback, an ordinary edit can't touch it.
            var result = await sender.Send(new SetPrinterFallbackCommand(id, request.FallbackPrinterId));
            return Results.Ok(ApiResponse<Application.Printing.DTOs.PrinterDto>.Ok(result));
        }).WithName("SetPrinterFallback");

        group.MapDelete("/printers/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeletePrinterCommand(id));
            return Results.NoContent();
        }).WithName("DeletePrinter");

        // branchId is an optional query-string value. When the parameter is absent, null is passed
        // through, and the query decides what an unfiltered listing means.
        group.MapGet("/printers", async (Guid? branchId, ISender sender) =>
        {
            var result = await sender.Send(new ListPrintersQuery(branchId));
            return Results.Ok(ApiResponse<List<Application.Printing.DTOs.PrinterDto>>.Ok(result));
        }).WithName("ListPrinters");

        // terminalId is a required query-string value, so a request without it fails binding
        // before this body runs.
        group.MapGet("/jobs/pending", async (string terminalId, ISender sender, ICurrentTenantService tenant) =>
        {
            // The caller's own terminal is converted to a string, or to null when the token has
            // none. This lets it be compared with the requested terminalId by the same HubAccess
            // rule used for joining print-terminal hub groups. The HTTP read path and the hub join
            // path therefore grant access under one rule.
            var callerTerminal = tenant.TerminalId;
            if (!HubAccess.CanJoinPrintTerminal(
                    callerTerminal.HasValue ? callerTerminal.Value.ToString() : null,
                    terminalId,
                    tenant.HasPermission("settings:manage")))
            {
                // Throwing, rather than returning a result, leaves the HTTP status to whatever
                // maps ForbiddenException. The pending-jobs query is never sent when access is
                // refused.
                throw new ForbiddenException("Permission 'settings:manage' is required to read another terminal's print jobs.");
            }

            var result = await sender.Send(new GetPendingJobsQuery(terminalId));
            return Results.Ok(ApiResponse<List<Application.Printing.DTOs.PrintJobMessage>>.Ok(result));
        }).WithName("GetPendingPrintJobs");

        // [AsParameters] builds the ListPrintJobsQuery from the query string, and that same object
        // is sent as-is. Any property added to the query record therefore becomes a bindable query
        // parameter.
        group.MapGet("/jobs", async ([AsParameters] ListPrintJobsQuery query, ISender sender) =>
        {
            var result = await sender.Send(query);
            return Results.Ok(ApiResponse<Application.Common.Models.PagedResult<Application.Printing.DTOs.PrintJobDto>>.Ok(result));
        }).WithName("ListPrintJobs");

        group.MapPost("/jobs/{id:guid}/status", async (Guid id, UpdatePrintJobStatusRequest request, ISender sender, ICurrentTenantService tenant) =>
        {
            // The permission is checked before dispatch, so a caller without settings:manage never
            // reaches the status command. Unlike pending jobs, there is no exception for the
            // caller's own terminal.
            if (!tenant.HasPermission("settings:manage"))
            {
                throw new ForbiddenException("Permission 'settings:manage' is required to change a print job's status.");
            }

            await sender.Send(new UpdatePrintJobStatusCommand(id, request.Status, request.ErrorMessage, null));
            // The non-generic ApiResponse.Ok carries only a message, because the command's result
            // is not returned.
            return Results.Ok(ApiResponse.Ok("Print job status updated."));
        }).WithName("UpdatePrintJobStatus");

        // ── Print Templates ──
        group.MapGet("/templates", async (ISender sender) =>
        {
            var result = await sender.Send(new ListTemplatesQuery());
            return Results.Ok(ApiResponse<List<Application.Printing.DTOs.PrintTemplateDto>>.Ok(result));
        }).WithName("ListTemplates");

        group.MapGet("/templates/{id:guid}", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new GetTemplateQuery(id));
            return Results.Ok(ApiResponse<Application.Printing.DTOs.PrintTemplateDto>.Ok(result));
        }).WithName("GetTemplate");

        group.MapPost("/templates", async (CreateTemplateCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Created($"/api/printing/templates/{result.Id}", ApiResponse<Application.Printing.DTOs.PrintTemplateDto>.Ok(result));
        }).WithName("CreateTemplate");

        group.MapPut("/templates/{id:guid}", async (Guid id, UpdateTemplateRequest request, ISender sender) =>
        {
            var command = new UpdateTemplateCommand(id, request.Name, request.Content, request.PaperWidth);
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<Application.Printing.DTOs.PrintTemplateDto>.Ok(result));
        }).WithName("UpdateTemplate");

        group.MapDelete("/templates/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeleteTemplateCommand(id));
            return Results.NoContent();
        }).WithName("DeleteTemplate");

        group.MapPost("/templates/{id:guid}/set-default", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new SetDefaultTemplateCommand(id));
            return Results.Ok(ApiResponse<Application.Printing.DTOs.PrintTemplateDto>.Ok(result));
        }).WithName("SetDefaultTemplate");

        // The body is optional. With no body, a null name is passed and the command supplies
        // whatever name it chooses for the copy.
        group.MapPost("/templates/{id:guid}/duplicate", async (Guid id, DuplicateTemplateRequest? request, ISender sender) =>
        {
            var command = new DuplicateTemplateCommand(id, request?.Name);
            var result = await sender.Send(command);
            // Duplication answers 201 with a Location pointing at the new template's Id, not at
            // the source id from the route.
            return Results.Created($"/api/printing/templates/{result.Id}", ApiResponse<Application.Printing.DTOs.PrintTemplateDto>.Ok(result));
        }).WithName("DuplicateTemplate");

        group.MapPost("/templates/preview", async (PreviewTemplateRequest request, ISender sender) =>
        {
            // Preview is sent as a command built from raw content, paper width and printer id. It
            // needs no stored template, so it sits under a literal segment rather than an id
            // route.
            var command = new PreviewTemplateCommand(request.Content, request.PaperWidth, request.PrinterId);
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<Application.Printing.DTOs.TemplatePreviewDto>.Ok(result));
        }).WithName("PreviewTemplate");

        group.MapPost("/templates/test-print", async (TestPrintTemplateRequest request, ISender sender) =>
        {
            var command = new TestPrintTemplateCommand(request.PrinterId, request.Content);
            await sender.Send(command);
            // The route responds 200 once the command returns without throwing. The reply says the
            // print was queued, not that it was printed.
            return Results.Ok(ApiResponse<string>.Ok("Test print queued."));
        }).WithName("TestPrintTemplate");
    }
}
