/*
 * Maps the customer HTTP routes under /api/customers, and the whole group requires authorization.
 * Each handler builds a query or command from route, query-string and body values, sends it
 * through ISender, and wraps the returned object in ApiResponse.Ok. No validation or lookup
 * happens here; the handlers behind the sender do that work. Creation returns 201 with a Location
 * path, deactivation returns 204 with no body, and every other route returns 200.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Customers.Commands;
using Alnerio.Application.Customers.Queries;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

public static class CustomerEndpoints
{
    public static void MapCustomerEndpoints(this IEndpointRouteBuilder app)
    {
        var customers = app.MapGroup("/api/customers")
            .WithTags("Customers")
            .RequireAuthorization();

        // A missing page becomes 1 and a missing pageSize becomes 50, so a bare GET asks for page
        // 1 of 50. The search value and the two flags stay null when they are absent, and the
        // query decides what null means.
        customers.MapGet("/", async (int? page, int? pageSize, string? search, bool? hasBalance, bool? activeOnly, ISender sender) =>
        {
            var result = await sender.Send(new CustomerListQuery(
                page ?? 1, pageSize ?? 50, search, hasBalance, activeOnly));
            return Results.Ok(ApiResponse<Application.Common.Models.PagedResult<Application.Customers.DTOs.CustomerDto>>.Ok(result));
        }).WithName("ListCustomers");

        // This literal segment cannot clash with the id route below, because "balance-summary"
        // does not parse as a guid and so never satisfies {customerId:guid}.
        customers.MapGet("/balance-summary", async (ISender sender) =>
        {
            var result = await sender.Send(new CustomerBalanceSummaryQuery());
            return Results.Ok(ApiResponse<Application.Customers.DTOs.CustomerBalanceSummaryDto>.Ok(result));
        }).WithName("GetCustomerBalanceSummary");

        customers.MapGet("/{customerId:guid}", async (Guid customerId, ISender sender) =>
        {
            var result = await sender.Send(new CustomerDetailQuery(customerId));
            return Results.Ok(ApiResponse<Application.Customers.DTOs.CustomerDto>.Ok(result));
        }).WithName("GetCustomer");

        // fromDate and toDate are optional DateOnly query values that are passed through
        // unchanged. Paging falls back to the same 1 and 50 defaults as the list route.
        customers.MapGet("/{customerId:guid}/statement", async (
            Guid customerId, DateOnly? fromDate, DateOnly? toDate, int? page, int? pageSize, ISender sender) =>
        {
            var result = await sender.Send(new CustomerStatementQuery(
                customerId, fromDate, toDate, page ?? 1, pageSize ?? 50));
            return Results.Ok(ApiResponse<Application.Customers.DTOs.CustomerStatementDto>.Ok(result));
        }).WithName("GetCustomerStatement");

        // The whole body binds directly to the command. The Location path is built from the Id of
        // the DTO that the command returns.
        customers.MapPost("/", async (CreateCustomerCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Created($"/api/customers/{result.Id}",
                ApiResponse<Application.Customers.DTOs.CustomerDto>.Ok(result));
        }).WithName("CreateCustomer");

        customers.MapPut("/{customerId:guid}", async (
            Guid customerId, UpdateCustomerRequest request, ISender sender) =>
        {
            // The customer id comes from the route and not from the body, and the request fields
            // are copied into the command by position.
            var command = new UpdateCustomerCommand(
                customerId, request.Name, request.Phone, request.Address, request.Notes, request.Tags);
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<Application.Customers.DTOs.CustomerDto>.Ok(result));
        }).WithName("UpdateCustomer");

        customers.MapPost("/{customerId:guid}/deactivate", async (Guid customerId, ISender sender) =>
        {
            // No result is read from the command, so the response carries no body.
            await sender.Send(new DeactivateCustomerCommand(customerId));
            return Results.NoContent();
        }).WithName("DeactivateCustomer");

        customers.MapPost("/{customerId:guid}/collect-payment", async (
            Guid customerId, CollectPaymentRequest request, ISender sender) =>
        {
            // The payment details are forwarded unchanged alongside the route id. The response is
            // the customer DTO that the command returns.
            var command = new CollectPaymentCommand(
                customerId, request.Amount, request.PaymentMethodId,
                request.BranchId, request.ShiftId, request.Notes, request.DrawerTerminalId);
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<Application.Customers.DTOs.CustomerDto>.Ok(result));
        }).WithName("CollectCustomerPayment");

        customers.MapPost("/{customerId:guid}/adjust-balance", async (
            Guid customerId, AdjustBalanceRequest request, ISender sender) =>
        {
            var command = new AdjustBalanceCommand(
                customerId, request.Amount, request.Notes, request.BranchId);
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<Application.Customers.DTOs.CustomerDto>.Ok(result));
        }).WithName("AdjustCustomerBalance");

        // Linking and unlinking take every id from the body, and both routes answer with the
        // ticket DTO instead of a customer.
        customers.MapPost("/link-to-ticket", async (
            LinkCustomerToTicketCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<Application.POS.DTOs.TicketDto>.Ok(result));
        }).WithName("LinkCustomerToTicket");

        customers.MapPost("/unlink-from-ticket", async (
            UnlinkCustomerFromTicketCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<Application.POS.DTOs.TicketDto>.Ok(result));
        }).WithName("UnlinkCustomerFromTicket");
    }
}
