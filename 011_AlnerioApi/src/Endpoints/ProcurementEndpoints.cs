/*
 * Maps the procurement HTTP API, covering suppliers and their payable balances, purchase orders,
 * purchase invoices, supplier returns, customer returns and stock counts, onto mediator requests.
 * Each handler binds route, query-string and body values, builds one command or query, hands it to
 * ISender and wraps what comes back in ApiResponse. No handler keeps state or reads data itself,
 * so each request stands alone and no call order is enforced here. Any ordering between calls,
 * such as approving a purchase order before receiving a line, is left to the handlers of the
 * commands.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Export;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Application.Procurement.Commands;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Invoices;
using Alnerio.Application.Procurement.Queries;
using Alnerio.Application.Procurement.Returns;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

/// <summary>
/// Static holder for the extension method that Program-level startup code calls on the route
/// builder.
/// </summary>
public static class ProcurementEndpoints
{
    /// <summary>
    /// Registers every procurement route in one pass; calling it twice would register the same
    /// routes and endpoint names twice.
    /// </summary>
    public static void MapProcurementEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below inherits the "/api/procurement" prefix, the Swagger tag and the
        // authorization requirement from this group, so an anonymous caller is refused before any
        // handler runs.
        var group = app.MapGroup("/api/procurement")
            .WithTags("Procurement")
            .RequireAuthorization();

        // ==================== Suppliers ====================

        group.MapPost("/suppliers", async (CreateSupplierCommand command, ISender sender) =>
        {
            // The command is bound straight from the JSON body, and the returned Id builds the
            // Location header of the 201 Created response.
            var result = await sender.Send(command);
            return Results.Created(
                $"/api/procurement/suppliers/{result.Id}",
                ApiResponse<SupplierDto>.Ok(result));
        })
        .WithName("CreateSupplier");

        group.MapGet("/suppliers", async (
            int? page,
            int? pageSize,
            string? search,
            bool? activeOnly,
            ISender sender) =>
        {
            // Missing query values fall back to defaults, so a bare GET /suppliers becomes page 1,
            // 50 rows, no search text and inactive suppliers included.
            var query = new ListSuppliersQuery(
                Page: page ?? 1,
                PageSize: pageSize ?? 50,
                Search: search,
                ActiveOnly: activeOnly ?? false);

            var result = await sender.Send(query);
            return Results.Ok(ApiResponse<PagedResult<SupplierDto>>.Ok(result));
        })
        .WithName("ListSuppliers");

        // The literal "payable" segment cannot be taken for a supplier id, because the {id:guid}
        // routes only match a segment that parses as a GUID.
        group.MapGet("/suppliers/payable", async (ISender sender) =>
        {
            // The query takes no parameters, so this endpoint has no paging or filtering and
            // returns the whole list the handler produces.
            var result = await sender.Send(new Alnerio.Application.Procurement.Suppliers.ListPayableSuppliersQuery());
            return Results.Ok(ApiResponse<List<Alnerio.Application.Procurement.Suppliers.PayableSupplierDto>>.Ok(result));
        })
        .WithName("ListPayableSuppliers");

        // The :guid constraint makes a non-GUID id fail to match this route instead of reaching
        // the handler with a bad value.
        group.MapGet("/suppliers/{id:guid}", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new GetSupplierQuery(id));
            return Results.Ok(ApiResponse<SupplierDto>.Ok(result));
        })
        .WithName("GetSupplier");

        group.MapPut("/suppliers/{id:guid}", async (
            Guid id,
            UpdateSupplierRequest request,
            ISender sender) =>
        {
            // SupplierId comes from the route, not the body, so the body cannot retarget another
            // supplier; the remaining fields are copied one for one.
            var command = new UpdateSupplierCommand(
                SupplierId: id,
                NameAr: request.NameAr,
                NameEn: request.NameEn,
                ContactPerson: request.ContactPerson,
                Phone: request.Phone,
                Email: request.Email,
                Address: request.Address,
                PaymentTerms: request.PaymentTerms);

            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<SupplierDto>.Ok(result));
        })
        .WithName("UpdateSupplier");

        group.MapPost("/suppliers/{id:guid}/deactivate", async (Guid id, ISender sender) =>
        {
            // Deactivation and activation return only a message, not the updated supplier, so a
            // client that needs fresh data must GET it again.
            await sender.Send(new DeactivateSupplierCommand(id));
            return Results.Ok(ApiResponse.Ok("Supplier deactivated successfully."));
        })
        .WithName("DeactivateSupplier");

        group.MapPost("/suppliers/{id:guid}/activate", async (Guid id, ISender sender) =>
        {
            await sender.Send(new ActivateSupplierCommand(id));
            return Results.Ok(ApiResponse.Ok("Supplier activated successfully."));
        })
        .WithName("ActivateSupplier");

        // ==================== Supplier A/P ====================

        group.MapPost("/suppliers/{id:guid}/payments", async (Guid id, PaySupplierRequest request, ISender sender) =>
        {
            // Every payment field is forwarded unchanged, including the idempotency key and the
            // optional drawer terminal; the endpoint itself does nothing with the key beyond
            // passing it on.
            var result = await sender.Send(new Alnerio.Application.Procurement.Suppliers.PaySupplierCommand(
                id, request.BranchId, request.Amount, request.Source, request.PaymentMethodId,
                request.Reference, request.Notes, request.IdempotencyKey, request.DrawerTerminalId));
            return Results.Ok(ApiResponse<SupplierPaymentDto>.Ok(result));
        })
        .WithName("PaySupplier");

        group.MapPost("/suppliers/{id:guid}/refunds", async (Guid id, ReceiveSupplierRefundRequest request, ISender sender) =>
        {
            // A refund carries the same field set as a payment and returns the same
            // SupplierPaymentDto shape.
            var result = await sender.Send(new Alnerio.Application.Procurement.Suppliers.ReceiveSupplierRefundCommand(
                id, request.BranchId, request.Amount, request.Source, request.PaymentMethodId,
                request.Reference, request.Notes, request.IdempotencyKey, request.DrawerTerminalId));
            return Results.Ok(ApiResponse<SupplierPaymentDto>.Ok(result));
        })
        .WithName("ReceiveSupplierRefund");

        group.MapPut("/suppliers/{id:guid}/opening-balance", async (Guid id, SetSupplierOpeningBalanceRequest request, ISender sender) =>
        {
            // PUT is used because the opening balance is set to a value at a cut-over date rather
            // than added to, unlike the POST adjustment below.
            var result = await sender.Send(new Alnerio.Application.Procurement.Suppliers.SetSupplierOpeningBalanceCommand(
                id, request.BranchId, request.Amount, request.CutOverDate, request.Notes));
            return Results.Ok(ApiResponse<SupplierBalanceDto>.Ok(result));
        })
        .WithName("SetSupplierOpeningBalance");

        group.MapPost("/suppliers/{id:guid}/adjustments", async (Guid id, AdjustSupplierBalanceRequest request, ISender sender) =>
        {
            // An adjustment takes a reason instead of a payment source or method and returns the
            // resulting balance.
            var result = await sender.Send(new Alnerio.Application.Procurement.Suppliers.AdjustSupplierBalanceCommand(
                id, request.BranchId, request.Amount, request.Reason));
            return Results.Ok(ApiResponse<SupplierBalanceDto>.Ok(result));
        })
        .WithName("AdjustSupplierBalance");

        group.MapGet("/suppliers/{id:guid}/statement", async (Guid id, DateOnly? from, DateOnly? to, int? page, bool? all, ISender sender) =>
        {
            // Only the page number is taken from the caller, with no page size; a missing page
            // means 1 and a missing all flag means false, while from and to stay null when absent.
            var result = await sender.Send(new Alnerio.Application.Procurement.Statement.GetSupplierStatementQuery(
                id, from, to, page ?? 1, all ?? false));
            return Results.Ok(ApiResponse<Alnerio.Application.Procurement.Statement.SupplierStatementDto>.Ok(result));
        })
        .WithName("GetSupplierStatement");

        // CSV export of the supplier statement.
        group.MapGet("/suppliers/{id:guid}/statement/export", async (
            Guid id, DateOnly? from, DateOnly? to, ISender sender) =>
        {
            var csv = await sender.Send(
                new Alnerio.Application.Procurement.Statement.ExportSupplierStatementQuery(id, from, to));
            // The handler supplies both the CSV bytes and the file name, which Results.File sends
            // as a download with the text/csv content type.
            return Results.File(csv.CsvBytes, "text/csv", csv.FileName);
        })
        .WithName("ExportSupplierStatement");

        // ==================== Purchase Orders ====================

        group.MapPost("/purchase-orders", async (
            CreatePurchaseOrderCommand command,
            ISender sender) =>
        {
            // As with suppliers, the created order's Id forms the Location header of the 201
            // response.
            var result = await sender.Send(command);
            return Results.Created(
                $"/api/procurement/purchase-orders/{result.Id}",
                ApiResponse<PurchaseOrderDto>.Ok(result));
        })
        .WithName("CreatePurchaseOrder");

        group.MapGet("/purchase-orders", async (
            int? page,
            int? pageSize,
            string? status,
            Guid? supplierId,
            ISender sender) =>
        {
            // Status stays a raw string here, so any check of its value happens after this point;
            // with no filters the list is page 1 of 50 rows.
            var query = new ListPurchaseOrdersQuery(
                Page: page ?? 1,
                PageSize: pageSize ?? 50,
                Status: status,
                SupplierId: supplierId);

            var result = await sender.Send(query);
            return Results.Ok(ApiResponse<PagedResult<PurchaseOrderDto>>.Ok(result));
        })
        .WithName("ListPurchaseOrders");

        group.MapGet("/purchase-orders/{id:guid}", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new GetPurchaseOrderQuery(id));
            return Results.Ok(ApiResponse<PurchaseOrderDto>.Ok(result));
        })
        .WithName("GetPurchaseOrder");

        group.MapPost("/purchase-orders/{id:guid}/approve", async (Guid id, ISender sender) =>
        {
            // Approval answers with a message only; the order's new state must be fetched
            // separately.
            await sender.Send(new ApprovePurchaseOrderCommand(id));
            return Results.Ok(ApiResponse.Ok("Purchase order approved successfully."));
        })
        .WithName("ApprovePurchaseOrder");

        // Set the receiving store of a purchase order
        group.MapPut("/purchase-orders/{id:guid}/store", async (
            Guid id, SetPurchaseOrderStoreRequest request, ISender sender) =>
        {
            // The store id comes from the body while the order id comes from the route, and the
            // updated order is returned.
            var result = await sender.Send(new SetPurchaseOrderStoreCommand(id, request.StoreId));
            return Results.Ok(ApiResponse<PurchaseOrderDto>.Ok(result));
        })
        .WithName("SetPurchaseOrderStore");

        group.MapPost("/purchase-orders/{id:guid}/lines/{lineId:guid}/receive", async (
            Guid id,
            Guid lineId,
            ReceivePoLineRequest request,
            ISender sender) =>
        {
            // Both the order and the line are named in the route; the batch number, expiry date
            // and serial numbers come from the body with the received quantity.
            var command = new ReceivePurchaseOrderLineCommand(
                PurchaseOrderId: id,
                LineId: lineId,
                QuantityReceived: request.QuantityReceived,
                BatchNumber: request.BatchNumber,
                ExpiryDate: request.ExpiryDate,
                SerialNumbers: request.SerialNumbers);

            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<PurchaseOrderDto>.Ok(result));
        })
        .WithName("ReceivePurchaseOrderLine");

        group.MapPost("/purchase-orders/{id:guid}/close", async (Guid id, ISender sender) =>
        {
            // Closing and cancelling both answer with a message rather than the updated order.
            await sender.Send(new ClosePurchaseOrderCommand(id));
            return Results.Ok(ApiResponse.Ok("Purchase order closed successfully."));
        })
        .WithName("ClosePurchaseOrder");

        group.MapPost("/purchase-orders/{id:guid}/cancel", async (Guid id, ISender sender) =>
        {
            await sender.Send(new CancelPurchaseOrderCommand(id));
            return Results.Ok(ApiResponse.Ok("Purchase order cancelled successfully."));
        })
        .WithName("CancelPurchaseOrder");

        // ==================== Purchase Invoices (the supplier bill) ====================

        group.MapPost("/purchase-invoices", async (
            Alnerio.Application.Procurement.Invoices.PostPurchaseInvoiceCommand command,
            ISender sender) =>
        {
            // The body binds directly to the command type from the Invoices namespace, and the
            // created invoice's Id forms the Location header.
            var result = await sender.Send(command);
            return Results.Created(
                $"/api/procurement/purchase-invoices/{result.Id}",
                ApiResponse<PurchaseInvoiceDto>.Ok(result));
        })
        .WithName("PostPurchaseInvoice");

        group.MapGet("/purchase-invoices", async (
            Guid supplierId, Guid? branchId, string? search, int? page, int? pageSize, ISender sender) =>
        {
            // supplierId is a non-nullable Guid, so it is a required query value and a request
            // without it fails binding before this line runs; the page size here defaults to 20,
            // so ?supplierId=…&page=3 asks for page 3 of 20 rows.
            var result = await sender.Send(new ListPurchaseInvoicesQuery(
                supplierId, branchId, search, page ?? 1, pageSize ?? 20));
            return Results.Ok(ApiResponse<PagedResult<PurchaseInvoiceSummaryDto>>.Ok(result));
        })
        .WithName("ListPurchaseInvoices");

        group.MapGet("/purchase-invoices/{id:guid}", async (Guid id, ISender sender) =>
        {
            // Returns the full invoice DTO, while the list above returns summary DTOs.
            var result = await sender.Send(new GetPurchaseInvoiceQuery(id));
            return Results.Ok(ApiResponse<PurchaseInvoiceDto>.Ok(result));
        })
        .WithName("GetPurchaseInvoice");

        // ==================== Supplier Returns ====================

        group.MapPost("/supplier-returns", async (
            Alnerio.Application.Procurement.Returns.PostSupplierReturnCommand command, ISender sender) =>
        {
            // A posted supplier return answers 201 with its Id in the Location header.
            var result = await sender.Send(command);
            return Results.Created(
                $"/api/procurement/supplier-returns/{result.Id}",
                ApiResponse<SupplierReturnDto>.Ok(result));
        })
        .WithName("PostSupplierReturn");

        group.MapGet("/supplier-returns", async (
            Guid? supplierId, Guid? branchId, DateOnly? from, DateOnly? to,
            bool? awaitingCreditNote, int? page, int? pageSize, ISender sender) =>
        {
            // All filters are optional; awaitingCreditNote defaults to false, and paging falls
            // back to page 1 of 50 rows.
            var result = await sender.Send(new ListSupplierReturnsQuery(
                supplierId, branchId, from, to, awaitingCreditNote ?? false,
                page ?? 1, pageSize ?? 50));
            return Results.Ok(ApiResponse<PagedResult<SupplierReturnSummaryDto>>.Ok(result));
        })
        .WithName("ListSupplierReturns");

        group.MapGet("/supplier-returns/price-hint", async (
            Guid supplierId, Guid inventoryItemId, Guid branchId, Guid? storeId, ISender sender) =>
        {
            // The supplier, item and branch are required query values, and the store is optional;
            // the literal "price-hint" segment is kept apart from the {id:guid} route by the GUID
            // constraint.
            var result = await sender.Send(new GetSupplierReturnPriceHintQuery(
                supplierId, inventoryItemId, branchId, storeId));
            return Results.Ok(ApiResponse<SupplierReturnPriceHintDto>.Ok(result));
        })
        .WithName("GetSupplierReturnPriceHint");

        group.MapGet("/supplier-returns/{id:guid}", async (Guid id, ISender sender) =>
        {
            // Fetches a single supplier return by id.
            var result = await sender.Send(new GetSupplierReturnQuery(id));
            return Results.Ok(ApiResponse<SupplierReturnDto>.Ok(result));
        })
        .WithName("GetSupplierReturn");

        group.MapPut("/supplier-returns/{id:guid}/credit-note", async (
            Guid id, SetSupplierReturnCreditNoteRequest request, ISender sender) =>
        {
            // PUT records the supplier's credit note against the return, with its reference, date
            // and credited amount, and returns the updated return.
            var result = await sender.Send(new SetSupplierReturnCreditNoteCommand(
                id, request.CreditNoteReference, request.CreditNoteDate, request.CreditedAmount));
            return Results.Ok(ApiResponse<SupplierReturnDto>.Ok(result));
        })
        .WithName("SetSupplierReturnCreditNote");

        // ==================== Customer Return by ticket ====================

        // Ticket search for customer returns. Registered BEFORE the
        // /returns/{id:guid} routes so the literal '/returns/search' and
        // '/returns/ticket/{ticketId}' segments keep the intent unambiguous.
        group.MapGet("/returns/search", async (
            string? displayNumber, string? serialNumber,
            DateTime? fromDate, DateTime? toDate, int? limit, ISender sender) =>
        {
            // Every search value is optional; when limit is absent at most 20 tickets are asked
            // for.
            var result = await sender.Send(new SearchReturnTicketsQuery(
                displayNumber, serialNumber, fromDate, toDate, limit ?? 20));
            return Results.Ok(ApiResponse<ReturnTicketSearchResultDto>.Ok(result));
        })
        .WithName("SearchReturnTickets");

        group.MapGet("/returns/ticket/{ticketId:guid}", async (Guid ticketId, ISender sender) =>
        {
            // Loads the ticket by id in a form intended for building a customer return.
            var result = await sender.Send(new GetTicketForReturnQuery(ticketId));
            return Results.Ok(ApiResponse<ReturnTicketDto>.Ok(result));
        })
        .WithName("GetTicketForReturn");

        // ==================== Customer Returns ====================

        group.MapPost("/returns", async (
            CreateCustomerReturnCommand command,
            ISender sender) =>
        {
            // A created customer return answers 201 with its Id in the Location header.
            var result = await sender.Send(command);
            return Results.Created(
                $"/api/procurement/returns/{result.Id}",
                ApiResponse<CustomerReturnDto>.Ok(result));
        })
        .WithName("CreateCustomerReturn");

        group.MapGet("/returns", async (
            int? page,
            int? pageSize,
            string? status,
            Guid? branchId,
            Guid? ticketId,
            ISender sender) =>
        {
            // The ticket filter narrows the list to returns raised against one ticket; with no
            // values the list is page 1 of 50 rows.
            var query = new ListCustomerReturnsQuery(
                Page: page ?? 1,
                PageSize: pageSize ?? 50,
                Status: status,
                BranchId: branchId,
                TicketId: ticketId);

            var result = await sender.Send(query);
            return Results.Ok(ApiResponse<PagedResult<CustomerReturnDto>>.Ok(result));
        })
        .WithName("ListCustomerReturns");

        // Fetches a single customer return by id.
        group.MapGet("/returns/{id:guid}", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new GetCustomerReturnQuery(id));
            return Results.Ok(ApiResponse<CustomerReturnDto>.Ok(result));
        })
        .WithName("GetCustomerReturn");

        group.MapPost("/returns/{id:guid}/approve", async (Guid id, ISender sender) =>
        {
            // Approval and rejection of a customer return answer with a message only, unlike
            // processing, which returns the updated return.
            await sender.Send(new ApproveCustomerReturnCommand(id));
            return Results.Ok(ApiResponse.Ok("Customer return approved successfully."));
        })
        .WithName("ApproveCustomerReturn");

        // Print the customer return document.
        group.MapPost("/customer-returns/{id:guid}/print", async (Guid id, ISender sender) =>
            Results.Ok(ApiResponse<Alnerio.Application.POS.Commands.ReprintReceiptResult>.Ok(
                await sender.Send(new Alnerio.Application.Printing.Issuance.PrintReturnDocumentCommand(id)))))
         .WithName("PrintCustomerReturnDocument");

        group.MapPost("/returns/{id:guid}/process", async (
            Guid id, ProcessCustomerReturnRequest? request, ISender sender) =>
        {
            // The body is declared nullable, so the call works with no body at all; the
            // null-conditionals then pass null for both the store and the drawer terminal.
            var result = await sender.Send(new ProcessCustomerReturnCommand(
                id, request?.StoreId, request?.DrawerTerminalId));
            return Results.Ok(ApiResponse<CustomerReturnDto>.Ok(result));
        })
        .WithName("ProcessCustomerReturn");

        group.MapPost("/returns/{id:guid}/reject", async (Guid id, ISender sender) =>
        {
            // Rejection sends only the id, with no reason or body.
            await sender.Send(new RejectCustomerReturnCommand(id));
            return Results.Ok(ApiResponse.Ok("Customer return rejected successfully."));
        })
        .WithName("RejectCustomerReturn");

        // ==================== Stock counts ====================

        group.MapPost("/stock-counts", async (Alnerio.Application.Procurement.Commands.CreateStockCountCommand command, ISender sender) =>
        {
            // A created stock count answers 201 with its Id in the Location header.
            var result = await sender.Send(command);
            return Results.Created(
                $"/api/procurement/stock-counts/{result.Id}",
                ApiResponse<StockCountDto>.Ok(result));
        })
        .WithName("CreateStockCount");

        group.MapGet("/stock-counts", async (
            int? page, int? pageSize, string? status, Guid? branchId, ISender sender) =>
        {
            // Positional arguments match the order page, page size, status and branch; the
            // defaults are page 1 of 50 rows.
            var result = await sender.Send(new ListStockCountsQuery(
                page ?? 1, pageSize ?? 50, status, branchId));
            return Results.Ok(ApiResponse<PagedResult<StockCountDto>>.Ok(result));
        })
        .WithName("ListStockCounts");

        group.MapGet("/stock-counts/{id:guid}", async (Guid id, ISender sender) =>
        {
            var result = await sender.Send(new GetStockCountQuery(id));
            return Results.Ok(ApiResponse<StockCountDto>.Ok(result));
        })
        .WithName("GetStockCount");

        group.MapPost("/stock-counts/{id:guid}/lines", async (
            Guid id, AddStockCountLineRequest request, ISender sender) =>
        {
            // Each call adds one counted line for an inventory item and returns the whole updated
            // count.
            var result = await sender.Send(new AddStockCountLineCommand(
                id, request.InventoryItemId, request.PhysicalQuantity, request.Notes));
            return Results.Ok(ApiResponse<StockCountDto>.Ok(result));
        })
        .WithName("AddStockCountLine");

        group.MapPost("/stock-counts/{id:guid}/submit", async (Guid id, ISender sender) =>
        {
            // Submit, approve and cancel each return the updated count, so the client sees its new
            // state without another GET.
            var result = await sender.Send(new Alnerio.Application.Procurement.Commands.SubmitStockCountCommand(id));
            return Results.Ok(ApiResponse<StockCountDto>.Ok(result));
        })
        .WithName("SubmitStockCount");

        group.MapPost("/stock-counts/{id:guid}/approve", async (
            Guid id, ApproveStockCountRequest? request, ISender sender) =>
        {
            // The body is optional; without it MissingSerials is passed as null.
            var result = await sender.Send(new Alnerio.Application.Procurement.Commands.ApproveStockCountCommand(
                id, request?.MissingSerials));
            return Results.Ok(ApiResponse<StockCountDto>.Ok(result));
        })
        .WithName("ApproveStockCount");

        group.MapPost("/stock-counts/{id:guid}/cancel", async (Guid id, ISender sender) =>
        {
            // Cancellation takes only the count id from the route.
            var result = await sender.Send(new Alnerio.Application.Procurement.Commands.CancelStockCountCommand(id));
            return Results.Ok(ApiResponse<StockCountDto>.Ok(result));
        })
        .WithName("CancelStockCount");
    }
}
