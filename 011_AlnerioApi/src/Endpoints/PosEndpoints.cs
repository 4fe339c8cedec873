/*
 * Exposes the point-of-sale HTTP routes under /api/pos. These cover tickets and their order lines,
 * payments, refunds, discounts, entity links, tags, timers, status boards, and receipt printing
 * and recovery. Each handler binds route, query, header and body values, builds one command or
 * query record from them, sends it through ISender, and wraps the returned value in the
 * ApiResponse envelope. Apart from one required-parameter check on the serials route, the
 * endpoints hold no logic or shared state, so rules, lookups and failures come from whatever
 * handler the sender dispatches to. Most mutating endpoints answer with the whole updated
 * TicketDto, so a client can redraw the ticket from a single response.
 */
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Catalog.Pricing;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Patch;
using Alnerio.Application.Inventory.Queries;
using Alnerio.Application.POS.Commands;
using Alnerio.Application.POS.Queries;
using Alnerio.Application.Printing.Documents;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Application.Settings.Queries;
using Alnerio.Domain.POS.Enums;
using Alnerio.Application.POS.DTOs;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Mvc;

namespace Alnerio.Api.Endpoints;

public static class PosEndpoints
{
    /// <summary>
    /// Every route below hangs off one group, so the prefix, the tag and the authorization rule are
    /// declared once. Each .WithName gives an endpoint a name that link generation and OpenAPI
    /// operation ids can refer to, so renaming one can break callers that look it up by that name.
    /// </summary>
    public static void MapPosEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group applies the default policy to every endpoint in this
        // method, and none opts out. Route templates below are relative to this prefix, e.g.
        // "/tickets/{ticketId:guid}" is served at /api/pos/tickets/{ticketId}.
        var group = app.MapGroup("/api/pos")
            .WithTags("POS")
            .RequireAuthorization();

        // Both query parameters are nullable on purpose. A non-nullable Guid would make the
        // framework reject a missing value itself, before this code runs, and without the
        // ApiResponse error body.
        group.MapGet("/serials/available", async (
            Guid? inventoryItemId,
            Guid? branchId,
            ISender sender) =>
        {
            // Returns 400 with code VALIDATION_ERROR when either id is absent, e.g.
            // ?inventoryItemId=… alone fails because branchId is null. Only presence is checked
            // here, not whether the ids exist.
            if (!inventoryItemId.HasValue || !branchId.HasValue)
                return Results.BadRequest(ApiResponse.Fail(
                    "VALIDATION_ERROR",
                    "inventoryItemId and branchId are required."));

            var items = await sender.Send(
                new ListSellableSerialsQuery(inventoryItemId.Value, branchId.Value));
            return Results.Ok(ApiResponse<List<AvailableSerialDto>>.Ok(items));
        })
        .WithName("ListSellableSerials");

        // The Idempotency-Key header is optional here and may also arrive inside the JSON body of
        // the command.
        group.MapPost("/tickets", async (
            CreateTicketCommand command,
            [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey,
            ISender sender) =>
        {
            // The with-expression copies the record and replaces only the key, so the header wins
            // when present and the body's key survives when it is absent. For example, header
            // "abc" with body "xyz" sends "abc"; no header with body "xyz" sends "xyz".
            var ticket = await sender.Send(
                command with { IdempotencyKey = idempotencyKey ?? command.IdempotencyKey });
            // Answers 201 with a Location built from the new ticket's Id, which is the path the
            // GetTicket route below serves.
            return Results.Created(
                $"/api/pos/tickets/{ticket.Id}",
                ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("CreateTicket");

        // The :guid constraint means a non-GUID segment never matches this route. That is also why
        // the literal /tickets/open further down does not collide with it.
        group.MapGet("/tickets/{ticketId:guid}", async (
            Guid ticketId,
            ISender sender) =>
        {
            var ticket = await sender.Send(new GetTicketQuery(ticketId));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("GetTicket");

        // Every filter is optional. Absent ones stay null and are forwarded unchanged, so the
        // query handler decides what an unset filter means.
        group.MapGet("/tickets", async (
            int? page,
            int? pageSize,
            TicketState? state,
            Guid? branchId,
            DateOnly? fromDate,
            DateOnly? toDate,
            Guid? statusGroupId,
            Guid? statusId,
            bool? statusNone,
            bool? closedToday,
            ISender sender) =>
        {
            // Defaults apply only when a value is absent: page 1, page size 20, and false for
            // statusNone and closedToday. Given values pass through with no range check here, so
            // page=0 or pageSize=-5 reach the query as sent.
            var result = await sender.Send(new ListTicketsQuery(
                page ?? 1,
                pageSize ?? 20,
                state,
                branchId,
                fromDate,
                toDate,
                statusGroupId,
                statusId,
                statusNone ?? false,
                closedToday ?? false));
            return Results.Ok(ApiResponse<PagedResult<TicketSummaryDto>>.Ok(result));
        })
        .WithName("ListTickets");

        // Uses a larger default page size than ListTickets (50 against 20), and branchId comes
        // first in its query record rather than after the paging values.
        group.MapGet("/tickets/open", async (
            Guid? branchId,
            int? page,
            int? pageSize,
            Guid? statusGroupId,
            Guid? statusId,
            bool? statusNone,
            ISender sender) =>
        {
            var result = await sender.Send(new GetOpenTicketsQuery(
                branchId,
                page ?? 1,
                pageSize ?? 50,
                statusGroupId,
                statusId,
                statusNone ?? false));
            return Results.Ok(ApiResponse<PagedResult<TicketSummaryDto>>.Ok(result));
        })
        .WithName("GetOpenTickets");

        // ticketTypeId may be absent and is forwarded as null rather than replaced with a default.
        group.MapGet("/ticket-status-groups", async (
            Guid? ticketTypeId,
            ISender sender) =>
        {
            var groups = await sender.Send(new GetTicketStatusGroupsForTypeQuery(ticketTypeId));
            return Results.Ok(ApiResponse<List<TicketStatusGroupDto>>.Ok(groups));
        })
        .WithName("GetTicketStatusGroupsForType");

        // groupId is non-nullable, so a request without it fails parameter binding before the
        // handler runs; branchId stays optional.
        group.MapGet("/ticket-status-board", async (
            Guid groupId,
            Guid? branchId,
            ISender sender) =>
        {
            var board = await sender.Send(new GetTicketStatusBoardQuery(groupId, branchId));
            return Results.Ok(ApiResponse<TicketStatusBoardDto>.Ok(board));
        })
        .WithName("GetTicketStatusBoard");

        group.MapPost("/tickets/{ticketId:guid}/status", async (
            Guid ticketId,
            SetTicketStatusRequest request,
            ISender sender) =>
        {
            // Maps the body field by field next to the route id. ExpectedStatusStateId is
            // forwarded without being compared here, so any check against the ticket's current
            // status belongs to the command handler.
            var result = await sender.Send(new SetTicketStatusCommand(
                ticketId,
                request.StatusGroupId,
                request.StatusStateId,
                request.ExpectedStatusStateId,
                request.Reason,
                request.DrawerTerminalId));
            return Results.Ok(ApiResponse<TicketStatusChangeResult>.Ok(result));
        })
        .WithName("SetTicketStatus");

        group.MapGet("/kitchen-output", async (
            Guid? branchId,
            ISender sender) =>
        {
            var output = await sender.Send(new GetKitchenOutputAvailableQuery(branchId));
            return Results.Ok(ApiResponse<KitchenOutputDto>.Ok(output));
        })
        .WithName("GetKitchenOutputAvailable");

        // Unlike CreateTicket, the idempotency key here comes only from the header, with no body
        // fallback, so omitting the header sends null.
        group.MapPost("/tickets/{ticketId:guid}/orders", async (
            Guid ticketId,
            AddOrderRequest request,
            [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey,
            ISender sender) =>
        {
            // Arguments are positional and must follow the AddOrderCommand constructor order. A
            // field added to AddOrderRequest has no effect until it is passed here as well.
            var ticket = await sender.Send(new AddOrderCommand(
                ticketId,
                request.ProductId,
                request.Quantity,
                request.Modifiers,
                request.RecipeCustomizations,
                request.SerialNumber,
                request.Notes,
                request.VariantId,
                request.ScaleBarcode,
                idempotencyKey));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("AddOrder");

        // Both ids come from the route, so a line id paired with the wrong ticket id is passed
        // through as sent for the command to judge.
        group.MapDelete("/tickets/{ticketId:guid}/orders/{orderLineId:guid}", async (
            Guid ticketId,
            Guid orderLineId,
            ISender sender) =>
        {
            var ticket = await sender.Send(new RemoveOrderCommand(ticketId, orderLineId));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("RemoveOrder");

        // Void and gift share the ReasonRequest body and differ only in the command they build.
        // The reason is forwarded without a null or length check.
        group.MapPost("/tickets/{ticketId:guid}/orders/{orderLineId:guid}/void", async (
            Guid ticketId,
            Guid orderLineId,
            ReasonRequest request,
            ISender sender) =>
        {
            var ticket = await sender.Send(new VoidOrderCommand(ticketId, orderLineId, request.Reason));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("VoidOrder");

        group.MapPost("/tickets/{ticketId:guid}/orders/{orderLineId:guid}/gift", async (
            Guid ticketId,
            Guid orderLineId,
            ReasonRequest request,
            ISender sender) =>
        {
            var ticket = await sender.Send(new GiftOrderCommand(ticketId, orderLineId, request.Reason));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("GiftOrder");

        // Notes are forwarded as given, with no trimming or null handling in the endpoint.
        group.MapPut("/tickets/{ticketId:guid}/orders/{orderLineId:guid}/notes", async (
            Guid ticketId,
            Guid orderLineId,
            SetOrderLineNotesRequest request,
            ISender sender) =>
        {
            var ticket = await sender.Send(new SetOrderLineNotesCommand(ticketId, orderLineId, request.Notes));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("SetOrderLineNotes");

        // Quantity and price edits are PATCHes on sub-resources of one line. Each sends a single
        // value and gets the whole ticket back.
        group.MapPatch("/tickets/{ticketId:guid}/orders/{orderLineId:guid}/quantity", async (
            Guid ticketId,
            Guid orderLineId,
            SetOrderLineQuantityRequest request,
            ISender sender) =>
        {
            var ticket = await sender.Send(new SetOrderLineQuantityCommand(ticketId, orderLineId, request.Quantity));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("SetOrderLineQuantity");

        group.MapPatch("/tickets/{ticketId:guid}/orders/{orderLineId:guid}/price", async (
            Guid ticketId,
            Guid orderLineId,
            SetOrderLinePriceRequest request,
            ISender sender) =>
        {
            var ticket = await sender.Send(new SetOrderLinePriceCommand(ticketId, orderLineId, request.UnitPrice));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("SetOrderLinePrice");

        // The body's Calculations collection is handed to the command in one call rather than one
        // request per calculation.
        group.MapPost("/tickets/{ticketId:guid}/calculations", async (
            Guid ticketId,
            ApplyCalculationsRequest request,
            ISender sender) =>
        {
            var ticket = await sender.Send(new ApplyCalculationsCommand(ticketId, request.Calculations));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("ApplyCalculations");

        // Payments carry their idempotency key and drawer terminal in the JSON body, unlike
        // AddOrder and ApplyDiscount, which read the key from a header.
        group.MapPost("/tickets/{ticketId:guid}/payments", async (
            Guid ticketId,
            AddPaymentRequest request,
            ISender sender) =>
        {
            // DisplayedTender travels next to Amount and Currency. The endpoint neither compares
            // them nor converts anything.
            var ticket = await sender.Send(new AddPaymentCommand(
                ticketId,
                request.PaymentMethodId,
                request.PaymentMethodName,
                request.Amount,
                request.Currency,
                request.PaymentType,
                request.IdempotencyKey,
                request.DrawerTerminalId,
                request.DisplayedTender));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("AddPayment");

        // Read-only GET. paymentMethodId and amount are required query parameters, so a missing or
        // unparsable amount fails binding before the handler runs. paymentMethodId is a string
        // here, not a Guid.
        group.MapGet("/tickets/{ticketId:guid}/payment-preview", async (
            Guid ticketId,
            string paymentMethodId,
            decimal amount,
            ISender sender) =>
        {
            var preview = await sender.Send(new GetPaymentPreviewQuery(ticketId, paymentMethodId, amount));
            return Results.Ok(ApiResponse<PaymentPreviewDto>.Ok(preview));
        })
        .WithName("GetPaymentPreview");

        group.MapPost("/tickets/{ticketId:guid}/close", async (
            Guid ticketId,
            bool? confirmMissingEntities,
            ISender sender) =>
        {
            // confirmMissingEntities defaults to false, so a client opts in only by sending
            // ?confirmMissingEntities=true.
            var ticket = await sender.Send(new CloseTicketCommand(ticketId, confirmMissingEntities ?? false));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("CloseTicket");

        group.MapGet("/departments/{id:guid}/catalog", async (
            Guid id,
            ISender sender) =>
        {
            var catalog = await sender.Send(new GetDepartmentCatalogQuery(id));
            return Results.Ok(ApiResponse<DepartmentCatalogDto>.Ok(catalog));
        })
        .WithName("GetDepartmentCatalog");

        group.MapGet("/print-documents", async (
            ISender sender) =>
        {
            // The query takes no arguments, so the route reads nothing from the request.
            var documents = await sender.Send(new ListTillPrintDocumentsQuery());
            return Results.Ok(ApiResponse<List<TillPrintDocumentDto>>.Ok(documents));
        })
        .WithName("ListTillPrintDocuments");

        group.MapPost("/tickets/{ticketId:guid}/print/{documentId:guid}", async (
            Guid ticketId,
            Guid documentId,
            bool? confirmManyJobs,
            bool? confirmUnpaidCorrection,
            ISender sender) =>
        {
            // Both confirmation switches default to false when omitted. The result type,
            // ReprintReceiptResult, is shared with the correction, refund-slip and reprint routes,
            // so clients can handle all four print actions with one shape.
            var result = await sender.Send(new PrintTicketDocumentCommand(
                ticketId,
                documentId,
                confirmManyJobs ?? false,
                confirmUnpaidCorrection ?? false));
            return Results.Ok(ApiResponse<ReprintReceiptResult>.Ok(result));
        })
        .WithName("PrintTicketDocument");

        group.MapGet("/tickets/{ticketId:guid}/receipts", async (
            Guid ticketId,
            ISender sender) =>
        {
            var receipts = await sender.Send(new ListTicketReceiptsQuery(ticketId));
            return Results.Ok(ApiResponse<List<ReceiptIssuanceDto>>.Ok(receipts));
        })
        .WithName("ListTicketReceipts");

        group.MapPost("/tickets/{ticketId:guid}/receipts/correction", async (
            Guid ticketId,
            ReceiptCorrectionBody? body,
            ISender sender) =>
        {
            // The body is nullable, so a POST with no body is accepted and sent as
            // ConfirmUnpaidCorrection = false.
            var result = await sender.Send(new PrintReceiptCorrectionCommand(
                ticketId,
                body?.ConfirmUnpaidCorrection ?? false));
            return Results.Ok(ApiResponse<ReprintReceiptResult>.Ok(result));
        })
        .WithName("PrintReceiptCorrection");

        group.MapPost("/tickets/{ticketId:guid}/refunds/{paymentId:guid}/slip", async (
            Guid ticketId,
            Guid paymentId,
            ISender sender) =>
        {
            var result = await sender.Send(new PrintRefundSlipCommand(ticketId, paymentId));
            return Results.Ok(ApiResponse<ReprintReceiptResult>.Ok(result));
        })
        .WithName("PrintRefundSlip");

        group.MapGet("/receipts/{issuanceId:guid}/preview", async (
            Guid issuanceId,
            ISender sender) =>
        {
            var preview = await sender.Send(new GetReceiptPreviewQuery(issuanceId));
            return Results.Ok(ApiResponse<TemplatePreviewDto>.Ok(preview));
        })
        .WithName("GetReceiptPreview");

        group.MapPost("/receipts/{issuanceId:guid}/resend", async (
            Guid issuanceId,
            ReceiptRecoveryBody body,
            ISender sender) =>
        {
            // Resend and resolve share ReceiptRecoveryBody, which is required on both.
            // ConfirmMayHavePrinted defaults to false when omitted, and PrinterId is passed as
            // given.
            var receipt = await sender.Send(new ResendReceiptCommand(
                issuanceId,
                body.ExpectedGeneration,
                body.IdempotencyKey,
                body.ConfirmMayHavePrinted ?? false,
                body.PrinterId));
            return Results.Ok(ApiResponse<ReceiptIssuanceDto>.Ok(receipt));
        })
        .WithName("ResendReceipt");

        group.MapPost("/receipts/{issuanceId:guid}/resolve", async (
            Guid issuanceId,
            ReceiptRecoveryBody body,
            ISender sender) =>
        {
            // Resolve reads only ExpectedGeneration and IdempotencyKey from the shared body.
            // ConfirmMayHavePrinted and PrinterId are ignored even if sent.
            var receipt = await sender.Send(new ResolveReceiptCommand(
                issuanceId,
                body.ExpectedGeneration,
                body.IdempotencyKey));
            return Results.Ok(ApiResponse<ReceiptIssuanceDto>.Ok(receipt));
        })
        .WithName("ResolveReceipt");

        group.MapPost("/tickets/{ticketId:guid}/reprint", async (
            Guid ticketId,
            ReprintReceiptBody? body,
            ISender sender) =>
        {
            // Without a body, IssuanceId, Scope and Content all go through as null and
            // ConfirmManyJobs as false. The command decides what a null means for each of them.
            var result = await sender.Send(new ReprintReceiptCommand(
                ticketId,
                body?.IssuanceId,
                body?.Scope,
                body?.Content,
                body?.ConfirmManyJobs ?? false));
            return Results.Ok(ApiResponse<ReprintReceiptResult>.Ok(result));
        })
        .WithName("ReprintReceipt");

        group.MapPost("/tickets/{ticketId:guid}/send", async (
            Guid ticketId,
            SendOrdersRequest? request,
            ISender sender) =>
        {
            // The request body is optional. Without it, the command receives null OrderLineIds
            // rather than an empty list.
            var ticket = await sender.Send(new SendOrdersCommand(ticketId, request?.OrderLineIds));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("SendOrders");

        group.MapPost("/tickets/{ticketId:guid}/transfer", async (
            Guid ticketId,
            TransferTicketRequest request,
            ISender sender) =>
        {
            // Only the target entity instance id is read from the body.
            var ticket = await sender.Send(new TransferTicketCommand(ticketId, request.TargetEntityInstanceId));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("TransferTicket");

        group.MapPost("/tickets/{ticketId:guid}/split", async (
            Guid ticketId,
            SplitTicketRequest request,
            ISender sender) =>
        {
            // Returns SplitTicketResult rather than a TicketDto, so clients of this route parse a
            // different data shape from the other ticket mutations.
            var result = await sender.Send(new SplitTicketCommand(ticketId, request.OrderLineIds));
            return Results.Ok(ApiResponse<SplitTicketResult>.Ok(result));
        })
        .WithName("SplitTicket");

        group.MapPost("/tickets/{ticketId:guid}/void", async (
            Guid ticketId,
            VoidTicketRequest request,
            ISender sender) =>
        {
            // Voiding a whole ticket forwards a drawer terminal id as well as the reason, whereas
            // voiding a single line sends only the reason.
            var ticket = await sender.Send(new VoidTicketCommand(ticketId, request.Reason, request.DrawerTerminalId));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("VoidTicket");

        group.MapPost("/tickets/{ticketId:guid}/timers", async (
            Guid ticketId,
            StartTimerRequest request,
            ISender sender) =>
        {
            // The timer's idempotency key comes from the body, not from a header.
            var ticket = await sender.Send(new StartTimerCommand(
                ticketId,
                request.ProductId,
                request.EntityId,
                request.IdempotencyKey));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("StartTimer");

        group.MapPost("/tickets/{ticketId:guid}/timers/{timerId:guid}/stop", async (
            Guid ticketId,
            Guid timerId,
            ISender sender) =>
        {
            // Stop, switch and cancel address one timer by route ids. Only switch reads a new
            // ProductId, and only cancel reads a reason.
            var ticket = await sender.Send(new StopTimerCommand(ticketId, timerId));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("StopTimer");

        group.MapPost("/tickets/{ticketId:guid}/timers/{timerId:guid}/switch", async (
            Guid ticketId,
            Guid timerId,
            SwitchTimerRequest request,
            ISender sender) =>
        {
            var ticket = await sender.Send(new SwitchTimerCommand(ticketId, timerId, request.ProductId));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("SwitchTimer");

        group.MapPost("/tickets/{ticketId:guid}/timers/{timerId:guid}/cancel", async (
            Guid ticketId,
            Guid timerId,
            ReasonRequest request,
            ISender sender) =>
        {
            var ticket = await sender.Send(new CancelTimerCommand(ticketId, timerId, request.Reason));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("CancelTimer");

        group.MapPost("/tickets/{ticketId:guid}/discard-empty", async (
            Guid ticketId,
            ISender sender) =>
        {
            // No body is read; the ticket id alone identifies what to discard.
            var ticket = await sender.Send(new DiscardEmptyTicketCommand(ticketId));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("DiscardEmptyTicket");

        group.MapPost("/tickets/{ticketId:guid}/reopen", async (
            Guid ticketId,
            ReopenRequest request,
            ISender sender) =>
        {
            // HeldEntities from the body is forwarded together with the reason.
            var ticket = await sender.Send(new ReopenTicketCommand(ticketId, request.Reason, request.HeldEntities));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("ReopenTicket");

        group.MapPost("/tickets/{ticketId:guid}/refund", async (
            Guid ticketId,
            RefundRequest request,
            ISender sender) =>
        {
            // The refund is posted against the ticket rather than against a payment id. The
            // method, amount, key and drawer terminal all travel in the body.
            var ticket = await sender.Send(new RefundPaymentCommand(
                ticketId,
                request.Amount,
                request.Reason,
                request.PaymentMethodId,
                request.IdempotencyKey,
                request.DrawerTerminalId));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("RefundPayment");

        group.MapPost("/tickets/{ticketId:guid}/department", async (
            Guid ticketId,
            MoveTicketToDepartmentRequest request,
            ISender sender) =>
        {
            // ExpectedRowVersion and the two confirmation flags are forwarded verbatim. No
            // defaulting happens here, unlike the query-string confirmations elsewhere.
            var ticket = await sender.Send(new MoveTicketToDepartmentCommand(
                ticketId,
                request.TargetDepartmentId,
                request.CustomerId,
                request.DeliveryAddress,
                request.ScheduledAt,
                request.ReleaseEntityConfirmed,
                request.ExpectedRowVersion,
                request.RunningSessionConfirmed));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("MoveTicketToDepartment");

        // PATCH with a separate Provided flag per field, so a field left out and a field
        // explicitly set to null can be told apart.
        group.MapPatch("/tickets/{ticketId:guid}/details", async (
            Guid ticketId,
            SetTicketDetailsRequest request,
            ISender sender) =>
        {
            // Each flag picks between new Patch<T>(value) and Patch<T>.Unchanged. For example,
            // CustomerIdProvided = true with CustomerId = null sends a patch carrying null, while
            // CustomerIdProvided = false sends Unchanged whatever CustomerId holds.
            var command = new SetTicketDetailsCommand(
                ticketId,
                request.CustomerIdProvided
                    ? new Patch<Guid?>(request.CustomerId)
                    : Patch<Guid?>.Unchanged,
                request.CustomerNameProvided
                    ? new Patch<string>(request.CustomerName)
                    : Patch<string>.Unchanged,
                request.ScheduledAtProvided
                    ? new Patch<DateTimeOffset?>(request.ScheduledAt)
                    : Patch<DateTimeOffset?>.Unchanged,
                request.DeliveryAddressProvided
                    ? new Patch<string>(request.DeliveryAddress)
                    : Patch<string>.Unchanged);
            // The command's result is not used and the endpoint answers 204 with no body, so a
            // client must re-read the ticket to see the new details.
            await sender.Send(command);
            return Results.NoContent();
        })
        .WithName("SetTicketDetails");

        group.MapPost("/tickets/{ticketId:guid}/discount", async (
            Guid ticketId,
            ApplyDiscountRequest request,
            [FromHeader(Name = "Idempotency-Key")] string? idempotencyKey,
            ISender sender) =>
        {
            // Percentage, FixedAmount and OrderLineId are all forwarded as sent; which combination
            // is accepted is left to the command. The key comes from the header only.
            var ticket = await sender.Send(new ApplyDiscountCommand(
                ticketId,
                request.CalculationTypeId,
                request.Percentage,
                request.FixedAmount,
                request.OrderLineId,
                request.Reason,
                idempotencyKey));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("ApplyDiscount");

        // The two discount removals differ in target: this one names a calculation by id, and the
        // next names an order line with no calculation id.
        group.MapDelete("/tickets/{ticketId:guid}/discount/{calculationId:guid}", async (
            Guid ticketId,
            Guid calculationId,
            ISender sender) =>
        {
            var ticket = await sender.Send(new RemoveDiscountCommand(ticketId, calculationId));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("RemoveDiscount");

        group.MapDelete("/tickets/{ticketId:guid}/orders/{orderLineId:guid}/discount", async (
            Guid ticketId,
            Guid orderLineId,
            ISender sender) =>
        {
            var ticket = await sender.Send(new RemoveLineDiscountCommand(ticketId, orderLineId));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("RemoveLineDiscount");

        group.MapPost("/tickets/{ticketId:guid}/entities", async (
            Guid ticketId,
            LinkEntityRequest request,
            ISender sender) =>
        {
            // The entity's id, type name, display name and IsEntryLink flag all come from the
            // body.
            var ticket = await sender.Send(new LinkEntityCommand(
                ticketId,
                request.EntityId,
                request.EntityTypeName,
                request.EntityName,
                request.IsEntryLink));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("LinkEntity");

        group.MapDelete("/tickets/{ticketId:guid}/entity-links/{linkId:guid}", async (
            Guid ticketId,
            Guid linkId,
            bool? confirmMissingEntities,
            ISender sender) =>
        {
            // Unlinking addresses the link id, not the entity id. It shares the
            // confirmMissingEntities opt-in with CloseTicket, which defaults to false.
            var ticket = await sender.Send(new UnlinkEntityCommand(ticketId, linkId, confirmMissingEntities ?? false));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("UnlinkEntity");

        group.MapPost("/tickets/{ticketId:guid}/tags", async (
            Guid ticketId,
            SetTagRequest request,
            ISender sender) =>
        {
            var ticket = await sender.Send(new SetTagCommand(ticketId, request.Name, request.Value));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("SetTag");

        // The tag name is taken from the route as unconstrained text and forwarded as-is.
        group.MapDelete("/tickets/{ticketId:guid}/tags/{name}", async (
            Guid ticketId,
            string name,
            ISender sender) =>
        {
            var ticket = await sender.Send(new RemoveTagCommand(ticketId, name));
            return Results.Ok(ApiResponse<TicketDto>.Ok(ticket));
        })
        .WithName("RemoveTag");

        group.MapPost("/tickets/{ticketId:guid}/rush", async (
            Guid ticketId,
            ISender sender) =>
        {
            await sender.Send(new MarkTicketRushCommand(ticketId));
            // The command's result is not used. The response keeps the ApiResponse envelope with
            // null data, so clients still parse the usual shape.
            return Results.Ok(ApiResponse<object>.Ok(null));
        })
        .WithName("MarkTicketRush");

        group.MapGet("/my-departments", async (
            ISender sender) =>
        {
            // No ids are read from the request, so the query handler decides which departments are
            // returned.
            var departments = await sender.Send(new GetMyDepartmentsQuery());
            return Results.Ok(ApiResponse<MyDepartmentsDto>.Ok(departments));
        })
        .WithName("GetMyDepartments");

        group.MapPut("/my-departments/last", async (
            SetLastDepartmentRequest request,
            ISender sender) =>
        {
            // Fully qualified because Alnerio.Application.Settings.Commands is not among the using
            // directives. Like SetTicketDetails, this route answers 204 with no body.
            await sender.Send(new Alnerio.Application.Settings.Commands.SetLastDepartmentCommand(request.DepartmentId));
            return Results.NoContent();
        })
        .WithName("SetLastDepartment");
    }
}
