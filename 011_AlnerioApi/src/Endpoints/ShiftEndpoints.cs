/*
 * Serves the shift HTTP API under /api/shifts. Each handler binds route, query, body and header
 * values into a command or query record, sends it through ISender, and wraps the returned data in
 * ApiResponse. Cash-in and cash-out share one command type and differ only by the "CashIn" or
 * "CashOut" string they pass. Both also forward an optional Idempotency-Key header.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Shifts.Commands;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Application.Shifts.Queries;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

public static class ShiftEndpoints
{
    public static void MapShiftEndpoints(this IEndpointRouteBuilder app)
    {
        // Tags and the authorization requirement set on the group apply to every route mapped on
        // it below.
        var group = app.MapGroup("/api/shifts")
            .WithTags("Shifts")
            .RequireAuthorization();

        group.MapPost("", async (OpenShiftCommand cmd, ISender sender) =>
        {
            var result = await sender.Send(cmd);
            // Responds 201 with a Location header built from the new shift's Id. The body carries
            // the same DTO.
            return Results.Created($"/api/shifts/{result.Id}", ApiResponse<ShiftDto>.Ok(result));
        })
        .WithName("OpenShift");

        // Both filters are optional query parameters. Nulls are passed straight to the query,
        // which decides how to resolve them.
        group.MapGet("/current", async (Guid? branchId, Guid? drawerTerminalId, ISender sender) =>
        {
            var result = await sender.Send(new GetCurrentShiftQuery(branchId, drawerTerminalId));
            return Results.Ok(ApiResponse<ShiftDto>.Ok(result));
        })
        .WithName("GetCurrentShift");

        group.MapGet("/open", async (Guid? branchId, ISender sender) =>
        {
            var result = await sender.Send(new ListOpenShiftsQuery(branchId));
            return Results.Ok(ApiResponse<List<OpenShiftDto>>.Ok(result));
        })
        .WithName("ListOpenShifts");

        group.MapGet("/session-drawer", async (Guid? branchId, ISender sender) =>
        {
            var result = await sender.Send(new GetSessionDrawerQuery(branchId));
            return Results.Ok(ApiResponse<SessionDrawerDto>.Ok(result));
        }).WithName("GetSessionDrawer");

        group.MapGet("/day-summary", async (Guid? branchId, DateOnly? date, ISender sender) =>
        {
            var result = await sender.Send(new GetShiftDaySummaryQuery(branchId, date));
            return Results.Ok(ApiResponse<ShiftDaySummaryDto>.Ok(result));
        }).WithName("GetShiftDaySummary");

        // Missing paging values are defaulted here and not range-checked. For example, ?page=3
        // becomes page 3 with pageSize 20.
        group.MapGet("", async (int? page, int? pageSize, DateOnly? fromDate, DateOnly? toDate, Guid? drawerTerminalId, ISender sender) =>
        {
            var result = await sender.Send(new ListShiftsQuery(
                page ?? 1, pageSize ?? 20, fromDate, toDate, drawerTerminalId));
            return Results.Ok(ApiResponse<PagedResult<ShiftDto>>.Ok(result));
        })
        .WithName("ListShifts");

        // The guid route constraint means a non-GUID segment does not match this route. A request
        // without the Idempotency-Key header passes a null key to the command.
        group.MapPost("/{shiftId:guid}/cash-in", async (Guid shiftId, CashMovementRequest request, [Microsoft.AspNetCore.Mvc.FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, ISender sender) =>
        {
            var cmd = new CashMovementCommand(shiftId, "CashIn", request.Amount, request.Reason, idempotencyKey);
            var movement = await sender.Send(cmd);
            return Results.Ok(ApiResponse<CashMovementDto>.Ok(movement));
        })
        .WithName("CashIn");

        // Identical to cash-in except for the "CashOut" type string, so any change to one handler
        // likely belongs in both.
        group.MapPost("/{shiftId:guid}/cash-out", async (Guid shiftId, CashMovementRequest request, [Microsoft.AspNetCore.Mvc.FromHeader(Name = "Idempotency-Key")] string? idempotencyKey, ISender sender) =>
        {
            var cmd = new CashMovementCommand(shiftId, "CashOut", request.Amount, request.Reason, idempotencyKey);
            var movement = await sender.Send(cmd);
            return Results.Ok(ApiResponse<CashMovementDto>.Ok(movement));
        })
        .WithName("CashOut");

        group.MapPost("/{shiftId:guid}/close", async (Guid shiftId, CloseShiftRequest request, ISender sender) =>
        {
            // ConfirmOtherTerminal comes from the request body. It falls back to the record's
            // default of false when the client omits it.
            var cmd = new CloseShiftCommand(shiftId, request.ActualCash, request.Notes, request.ConfirmOtherTerminal);
            var result = await sender.Send(cmd);
            return Results.Ok(ApiResponse<ShiftDto>.Ok(result));
        })
        .WithName("CloseShift");

        group.MapGet("/{shiftId:guid}/z-report", async (Guid shiftId, ISender sender) =>
        {
            var report = await sender.Send(new GetZReportQuery(shiftId));
            return Results.Ok(ApiResponse<ZReportDto>.Ok(report));
        })
        .WithName("GetZReport");
    }
}

public record CashMovementRequest(decimal Amount, string Reason);
public record CloseShiftRequest(decimal ActualCash, string? Notes, bool ConfirmOtherTerminal = false);
