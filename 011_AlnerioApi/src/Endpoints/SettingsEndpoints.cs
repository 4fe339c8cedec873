using Alnerio.Application.Common.Models;
using Alnerio.Application.Catalog.Pricing;
using Alnerio.Application.Identity.Commands;
using Alnerio.Application.Identity.Queries;
using Alnerio.Application.Printing.Documents;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Application.Settings.Behaviour;
using Alnerio.Application.Settings.Commands;
using Alnerio.Application.Settings.Queries;
using Alnerio.Application.Settings.WorkflowBundles;
using Alnerio.Application.Setup;
using Alnerio.Domain.Settings.Enums;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Alnerio.Api.Endpoints;

public static class SettingsEndpoints
{
    public static void MapSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits the /api/settings prefix, the Settings tag and the
        // authorization requirement. An endpoint added to this group cannot be reached
        // anonymously.
        var group = app.MapGroup("/api/settings")
            .WithTags("Settings")
            .RequireAuthorization();

        // Single read for the shared System Settings drawer — restaurant identity (incl. tax number
        // for the receipt footer).
        group.MapGet("/tenant", async (ISender sender) =>
        {
            // Reads use the mediator with an empty query record, and the result is always wrapped
            // in ApiResponse.Ok. No not-found branch exists here.
            var result = await sender.Send(new GetTenantSettingsQuery());
            return Results.Ok(ApiResponse<TenantSettingsDto>.Ok(result));
        }).WithName("GetTenantSettings");

        // POS readiness & receipt-printing prerequisites — replaces the menu's hardcoded "no
        // preparation station" / "Not configured" checks with a single driven evaluation.
        group.MapGet("/readiness", async (IPosReadinessService readiness, CancellationToken ct) =>
        {
            // The readiness service is called directly rather than through the mediator, and it is
            // the only read here that receives the request CancellationToken.
            var result = await readiness.EvaluateAsync(ct);
            return Results.Ok(ApiResponse<PosReadinessDto>.Ok(result));
        }).WithName("GetPosReadiness");

        // Issuance / auto-print behaviour — when a receipt is issued, whether/where it prints, and
        // whether the Print button is hidden while nobody is waiting.
        group.MapGet("/receipt-printing", async (ISender sender) =>
        {
            var result = await sender.Send(new GetReceiptPrintingSettingsQuery());
            return Results.Ok(ApiResponse<ReceiptPrintingSettingsDto>.Ok(result));
        }).WithName("GetReceiptPrintingSettings");

        group.MapPut("/receipt-printing", async (SetReceiptPrintingSettingsCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<ReceiptPrintingSettingsDto>.Ok(result));
        }).WithName("SetReceiptPrintingSettings");

        // Till behaviour — drawer / cashier-shift requirements (the till screen module gating).
        group.MapGet("/till-behaviour", async (ISender sender) =>
        {
            var result = await sender.Send(new GetTillBehaviourSettingsQuery());
            return Results.Ok(ApiResponse<TillBehaviourSettingsDto>.Ok(result));
        }).WithName("GetTillBehaviourSettings");

        group.MapPut("/till-behaviour", async (SetTillBehaviourSettingsCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<TillBehaviourSettingsDto>.Ok(result));
        }).WithName("SetTillBehaviourSettings");

        // Business day — nightly restaurant-day rollover + carry-over behaviour.
        group.MapGet("/business-day", async (ISender sender) =>
        {
            var result = await sender.Send(new GetBusinessDaySettingsQuery());
            return Results.Ok(ApiResponse<BusinessDaySettingsDto>.Ok(result));
        }).WithName("GetBusinessDaySettings");

        group.MapPut("/business-day", async (SetBusinessDaySettingsCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<BusinessDaySettingsDto>.Ok(result));
        }).WithName("SetBusinessDaySettings");

        group.MapPut("/tenant", async (UpdateTenantSettingsCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<TenantSettingsDto>.Ok(result));
        }).WithName("UpdateTenantSettings");

        // One-click first-run configuration (setup wizard): restaurant identity + tax + optional payment
        // methods + currency in a single transactional call — replaces the seven-step manual Settings setup.
        group.MapPost("/setup", async (CompleteTenantSetupCommand command, ISender sender) =>
        {
            // The command runs as one call, so partial setup failures surface as a single error
            // rather than a half-applied configuration.
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<TenantSettingsDto>.Ok(result));
        }).WithName("CompleteTenantSetup");

        // Payment Methods CRUD
        group.MapGet("/payment-methods", async (ISender sender, bool? includeInactive) =>
        {
            // includeInactive is an optional query flag; when it is absent, only active entries
            // are requested (false).
            var result = await sender.Send(new ListPaymentMethodsQuery(includeInactive ?? false));
            return Results.Ok(ApiResponse<List<Application.Settings.DTOs.PaymentMethodDto>>.Ok(result));
        }).WithName("ListPaymentMethods");

        group.MapPost("/payment-methods", async (CreatePaymentMethodCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            // The Location header is built from the Id of the created DTO, so the path must stay
            // in step with the PUT and DELETE routes below, which take the same {id:guid}.
            return Results.Created($"/api/settings/payment-methods/{result.Id}",
                ApiResponse<Application.Settings.DTOs.PaymentMethodDto>.Ok(result));
        }).WithName("CreatePaymentMethod");

        group.MapPut("/payment-methods/{id:guid}", async (Guid id, UpdatePaymentMethodRequest request, ISender sender) =>
        {
            // The route id takes precedence: the body type carries no id, so it cannot target a
            // different payment method.
            var result = await sender.Send(new UpdatePaymentMethodCommand(id, request.Name, request.NameAr, request.IsActive, request.SortOrder, request.IsOnAccount, request.TenderType));
            return Results.Ok(ApiResponse<Application.Settings.DTOs.PaymentMethodDto>.Ok(result));
        }).WithName("UpdatePaymentMethod");

        // Unlike ticket types and departments, this endpoint sends a delete command and answers
        // 200 with a message body rather than 204.
        group.MapDelete("/payment-methods/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeletePaymentMethodCommand(id));
            return Results.Ok(ApiResponse<string>.Ok("Payment method deleted successfully."));
        }).WithName("DeletePaymentMethod");

        // Ticket Types CRUD — "Service Mode" management (Eat In / Takeaway / Delivery / ...).
        // Replaces the hardcoded OrderMode enum with a configurable catalog; the live-wired
        // extra columns (ScheduledAt, CustomerId/Name, DeliveryAddress) are kept on the ticket
        // and gated by these per-type flags.
        group.MapGet("/ticket-types", async (ISender sender, bool? includeInactive) =>
        {
            var result = await sender.Send(new ListTicketTypesQuery(includeInactive ?? false));
            return Results.Ok(ApiResponse<List<Application.Settings.DTOs.TicketTypeDto>>.Ok(result));
        }).WithName("ListTicketTypes");

        group.MapGet("/ticket-types/{id:guid}", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new GetTicketTypeQuery(id));
            // A missing ticket type returns a bare 404 with no ApiResponse wrapper. Callers must
            // handle that shape separately from the wrapped success body.
            return result is null
                ? Results.NotFound()
                : Results.Ok(ApiResponse<Application.Settings.DTOs.TicketTypeDto>.Ok(result));
        }).WithName("GetTicketType");

        group.MapPost("/ticket-types", async (CreateTicketTypeCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Created($"/api/settings/ticket-types/{result.Id}",
                ApiResponse<Application.Settings.DTOs.TicketTypeDto>.Ok(result));
        }).WithName("CreateTicketType");

        group.MapPut("/ticket-types/{id:guid}", async (Guid id, UpdateTicketTypeRequest request, ISender sender) =>
        {
            // TicketNumeratorIdProvided travels alongside TicketNumeratorId so the command can
            // tell "field omitted" apart from "explicitly set to null". Both must keep being
            // forwarded together.
            var result = await sender.Send(new UpdateTicketTypeCommand(
                id, request.NameAr, request.NameEn, request.Color, request.Icon,
                request.ScheduledAtMode, request.RequiresCustomer, request.RequiresAddress,
                request.SortOrder, request.DefaultPrintTemplateId,
                request.TicketNumeratorIdProvided, request.TicketNumeratorId,
                request.RequiredEntityTypeIds, request.RequiredEntitiesMode));
            return Results.Ok(ApiResponse<Application.Settings.DTOs.TicketTypeDto>.Ok(result));
        }).WithName("UpdateTicketType");

        // Make this Service Mode the till's preselected default (clears any other default).
        group.MapPost("/ticket-types/{id:guid}/set-default", async (Guid id, ISender sender) =>
        {
            // Setting a default clears any other default, so at most one service mode is
            // preselected after the call.
            await sender.Send(new SetDefaultTicketTypeCommand(id));
            return Results.NoContent();
        }).WithName("SetDefaultTicketType");

        // The DELETE verb maps to a deactivation command rather than a removal, and it answers 204
        // with no body.
        group.MapDelete("/ticket-types/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeactivateTicketTypeCommand(id));
            return Results.NoContent();
        }).WithName("DeactivateTicketType");

        // Persist a drag-reorder of the whole Service Mode list (array index = SortOrder) — lays a
        // fresh, gap-free pick-menu sequence regardless of any drift.
        group.MapPost("/ticket-types/reorder", async (ReorderTicketTypesRequest request, ISender sender) =>
        {
            // Only the ordered id list is forwarded, and each id's array index becomes its
            // SortOrder. For example, [C, A, B] gives C=0, A=1 and B=2.
            await sender.Send(new ReorderTicketTypesCommand(request.OrderedIds));
            return Results.NoContent();
        }).WithName("ReorderTicketTypes");

        // ── Departments (sales channels) CRUD — "Department Management" → Departments tab ──
        // Restaurant Area, Self-Service, Delivery, … each carrying its own default order type,
        // entry mode, default customer and default numerator.
        // The tenant's explicit channels list (subsumes the old delivery-aggregator toggles).
        group.MapGet("/departments", async (ISender sender, bool? includeInactive) =>
        {
            var result = await sender.Send(new ListDepartmentsQuery(includeInactive ?? false));
            return Results.Ok(ApiResponse<List<Application.Settings.DTOs.DepartmentDto>>.Ok(result));
        }).WithName("ListDepartments");

        group.MapPost("/departments", async (CreateDepartmentCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Created($"/api/settings/departments/{result.Id}",
                ApiResponse<Application.Settings.DTOs.DepartmentDto>.Ok(result));
        }).WithName("CreateDepartment");

        group.MapPut("/departments/{id:guid}", async (Guid id, UpdateDepartmentRequest request, ISender sender) =>
        {
            // A missing EntityScreenIds list is sent as an empty list rather than null, so the
            // command never receives null for the screen links.
            var result = await sender.Send(new UpdateDepartmentCommand(
                id, request.NameAr, request.NameEn, request.Color, request.Icon,
                request.TicketTypeId, request.EntryMode,
                request.TicketNumeratorId, request.EntityScreenIds ?? [], request.SortOrder));
            return Results.Ok(ApiResponse<Application.Settings.DTOs.DepartmentDto>.Ok(result));
        }).WithName("UpdateDepartment");

        // Department → printer routing: assign (or clear) the per-department receipt &
        // kitchen-slip printer; "also print a kitchen slip here" makes this department also emit a KOT.
        group.MapPut("/departments/{id:guid}/printer", async (Guid id, SetDepartmentPrinterRequest request, ISender sender) =>
        {
            // An omitted AlsoKitchenSlip is treated as false, so a request that only sets or
            // clears PrinterId switches the extra kitchen slip off.
            var result = await sender.Send(new SetDepartmentPrinterCommand(id, request.PrinterId, request.AlsoKitchenSlip ?? false));
            return Results.Ok(ApiResponse<Application.Settings.DTOs.DepartmentDto>.Ok(result));
        }).WithName("SetDepartmentPrinter");

        // Department → separate unsent-items check before Pay (bypassed for a KOT-less pick-up).
        group.MapPut("/departments/{id:guid}/unsent-question", async (Guid id, SetDepartmentUnsentQuestionRequest request, ISender sender) =>
        {
            var result = await sender.Send(new SetDepartmentUnsentQuestionCommand(id, request.ConfirmUnsentBeforePay));
            return Results.Ok(ApiResponse<Application.Settings.DTOs.DepartmentDto>.Ok(result));
        }).WithName("SetDepartmentUnsentQuestion");

        // Department-level PriceList/Menu override.
        group.MapPut("/departments/{id:guid}/pricing", async (Guid id, SetDepartmentPricingRequest request, ISender sender) =>
        {
            var result = await sender.Send(new SetDepartmentPricingCommand(id, request.PriceListId, request.MenuId));
            return Results.Ok(ApiResponse<Application.Settings.DTOs.DepartmentDto>.Ok(result));
        }).WithName("SetDepartmentPricing");

        // Make this channel the till's preselected default (clears any other default).
        group.MapPost("/departments/{id:guid}/set-default", async (Guid id, ISender sender) =>
        {
            await sender.Send(new SetDefaultDepartmentCommand(id));
            return Results.NoContent();
        }).WithName("SetDefaultDepartment");

        group.MapDelete("/departments/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeactivateDepartmentCommand(id));
            return Results.NoContent();
        }).WithName("DeactivateDepartment");

        // Reactivate a channel (restore it to the till pick-menu + menus-management picker) — the
        // inverse of deactivate. Flips IsActive true; leaves SortOrder / IsDefault untouched.
        group.MapPost("/departments/{id:guid}/activate", async (Guid id, ISender sender) =>
        {
            // Activation only flips IsActive. A department restored after another became default
            // does not regain the default flag.
            await sender.Send(new ActivateDepartmentCommand(id));
            return Results.NoContent();
        }).WithName("ActivateDepartment");

        // Persist a drag-reorder of the whole channels list (array index = SortOrder).
        group.MapPost("/departments/reorder", async (ReorderDepartmentsRequest request, ISender sender) =>
        {
            // Array index becomes SortOrder, the same as for ticket types: [X, Y] gives X=0 and
            // Y=1.
            await sender.Send(new ReorderDepartmentsCommand(request.OrderedIds));
            return Results.NoContent();
        }).WithName("ReorderDepartments");

        // ── Ticket Numerators — named ticket-number sequence profiles ──
        group.MapGet("/numerators", async (ISender sender) =>
        {
            var result = await sender.Send(new ListTicketNumeratorsQuery());
            return Results.Ok(ApiResponse<List<Application.Settings.DTOs.TicketNumeratorDto>>.Ok(result));
        }).WithName("ListTicketNumerators");

        group.MapPost("/numerators", async (CreateTicketNumeratorCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Created($"/api/settings/numerators/{result.Id}",
                ApiResponse<Application.Settings.DTOs.TicketNumeratorDto>.Ok(result));
        }).WithName("CreateTicketNumerator");

        group.MapPut("/numerators/{id:guid}", async (Guid id, UpdateTicketNumeratorRequest request, ISender sender) =>
        {
            // Only name, prefix, pad width and reset policy can be changed here. The running
            // sequence value is not part of the update.
            var result = await sender.Send(new UpdateTicketNumeratorCommand(
                id, request.Name, request.Prefix, request.PadWidth, request.ResetPolicy));
            return Results.Ok(ApiResponse<Application.Settings.DTOs.TicketNumeratorDto>.Ok(result));
        }).WithName("UpdateTicketNumerator");

        // Read-only preview of the next ticket number a numerator would issue (cannot mutate the
        // sequence) — backs the Ticket Numerators "معاينة الرقم" affordance.
        group.MapGet("/numerators/preview", async (ISender sender, Guid? numeratorId, string? prefix, int? padWidth, NumeratorResetPolicy? resetPolicy) =>
        {
            // Omitted query values fall back to an empty prefix, a pad width of 0 and the default
            // reset policy, so a preview can be requested with only a numeratorId, or with none.
            var result = await sender.Send(new PreviewNextTicketNumberQuery(
                numeratorId, prefix ?? string.Empty, padWidth ?? 0, resetPolicy ?? default));
            return Results.Ok(ApiResponse<Application.Settings.DTOs.NumeratorPreviewDto>.Ok(result));
        }).WithName("PreviewNextTicketNumber");

        // ── Setup workflows — one-click first-run / new-outlet bootstrap bundles ──
        // Server-computed preview (service modes + departments).
        group.MapGet("/workflow-bundles", async (ISender sender) =>
        {
            var result = await sender.Send(new ListWorkflowBundlesQuery());
            return Results.Ok(ApiResponse<IReadOnlyList<WorkflowBundlePreview>>.Ok(result));
        }).WithName("ListWorkflowBundles");

        // The request body is optional; when it is absent or has no TableCount, the command
        // receives a table count of 0.
        group.MapPost("/workflow-bundles/{key}/apply", async (string key, ApplyWorkflowBundleRequest? request, ISender sender) =>
        {
            var result = await sender.Send(new ApplyWorkflowBundleCommand(key, request?.TableCount ?? 0));
            return Results.Ok(ApiResponse<WorkflowBundleResult>.Ok(result));
        }).WithName("ApplyWorkflowBundle");

        // Read-only paginated audit feed backing the module-settings screens' change-history tab.
        group.MapGet("/audit-log", async ([AsParameters] ListAuditLogsQuery query, ISender sender) =>
        {
            // [AsParameters] binds every property of the query record from the request, so paging
            // and filter names on ListAuditLogsQuery become the query-string keys.
            var result = await sender.Send(query);
            return Results.Ok(ApiResponse<PagedResult<Application.Identity.DTOs.AuditLogDto>>.Ok(result));
        }).WithName("ListAuditLogs");
    }
}
