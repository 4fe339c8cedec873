/*
 * Exposes the inventory reports as HTTP routes under /api/reports/inventory, all requiring an
 * authenticated caller. Each handler turns query-string values (or a JSON body) into a query or
 * command, sends it through ISender, and wraps the result in ApiResponse.Ok inside a 200 response.
 * The stock-level export is the one route that instead returns the result's raw CSV bytes as a
 * file. Where days or dates are omitted, the handlers fill in defaults before sending; other
 * filters pass through as null.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.Commands;
using Alnerio.Application.Inventory.Queries;
using Alnerio.Application.Inventory.Queries.Reports;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Mvc;

namespace Alnerio.Api.Endpoints;

public static class InventoryReportsEndpoints
{
    /// <summary>
    /// Extension method meant to be called once at startup; every route it maps inherits the
    /// group's prefix, tag and authorization requirement.
    /// </summary>
    public static void MapInventoryReportsEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/reports/inventory")
            .WithTags("Inventory Reports")
            .RequireAuthorization();

        // All three filters are optional and reach the query unchanged, null included.
        group.MapGet("/stock-valuation", async (
            [FromQuery] Guid? branchId,
            [FromQuery] Guid? categoryId,
            [FromQuery] Guid? storeId,
            ISender sender) =>
        {
            var result = await sender.Send(new StockValuationQuery(branchId, categoryId, storeId));
            return Results.Ok(ApiResponse<StockValuationReportDto>.Ok(result));
        })
        .WithName("GetStockValuationReport");

        group.MapGet("/cogs", async (
            [FromQuery] DateOnly? fromDate,
            [FromQuery] DateOnly? toDate,
            [FromQuery] Guid? branchId,
            [FromQuery] Guid? categoryId,
            ISender sender,
            Alnerio.Application.Common.Time.IBusinessCalendarProvider calendar,
            CancellationToken ct) =>
        {
            // The calendar is loaded on every request, so "today" comes from the business calendar
            // provider rather than being computed here.
            var cal = await calendar.GetAsync(ct);
            var today = cal.Today();
            // With no dates given, both ends resolve to today, giving a one-day range; with only
            // fromDate given, toDate becomes today.
            var resolvedFrom = fromDate ?? today;
            var resolvedTo = toDate ?? today;

            var result = await sender.Send(new CogsReportQuery(resolvedFrom, resolvedTo, branchId, categoryId));
            return Results.Ok(ApiResponse<CogsReportDto>.Ok(result));
        })
        .WithName("GetCogsReport");

        group.MapGet("/turnover", async (
            [FromQuery] int? days,
            [FromQuery] Guid? branchId,
            [FromQuery] Guid? storeId,
            ISender sender) =>
        {
            // An omitted days value becomes 30; an explicit 0 or negative value is passed through,
            // since nothing here validates it.
            var result = await sender.Send(new InventoryTurnoverQuery(days ?? 30, branchId, storeId));
            return Results.Ok(ApiResponse<InventoryTurnoverReportDto>.Ok(result));
        })
        .WithName("GetInventoryTurnoverReport");

        group.MapGet("/dead-stock", async (
            [FromQuery] int? days,
            [FromQuery] Guid? branchId,
            [FromQuery] Guid? storeId,
            ISender sender) =>
        {
            // Omitted days defaults to 60 for dead stock, unlike the 30 used for turnover and
            // shrinkage.
            var result = await sender.Send(new DeadStockQuery(days ?? 60, branchId, storeId));
            return Results.Ok(ApiResponse<DeadStockReportDto>.Ok(result));
        })
        .WithName("GetDeadStockReport");

        group.MapGet("/batch-expiry", async (
            [FromQuery] Guid? branchId,
            [FromQuery] Guid? itemId,
            [FromQuery] string? status,
            [FromQuery] Guid? storeId,
            ISender sender) =>
        {
            // status is sent as the raw query-string text, without parsing here.
            var result = await sender.Send(new BatchExpiryReportQuery(branchId, itemId, status, storeId));
            return Results.Ok(ApiResponse<BatchExpiryReportDto>.Ok(result));
        })
        .WithName("GetBatchExpiryReport");

        group.MapGet("/shrinkage", async (
            [FromQuery] int? days,
            [FromQuery] Guid? branchId,
            [FromQuery] Guid? storeId,
            ISender sender) =>
        {
            // Omitted days becomes 30.
            var result = await sender.Send(new ShrinkageReportQuery(days ?? 30, branchId, storeId));
            return Results.Ok(ApiResponse<ShrinkageReportDto>.Ok(result));
        })
        .WithName("GetShrinkageReport");

        group.MapGet("/abc-classification", async (
            [FromQuery] int? days,
            [FromQuery] Guid? branchId,
            ISender sender) =>
        {
            // Omitted days becomes 90; this report takes only a branch filter, with no store
            // filter.
            var result = await sender.Send(new AbcClassificationQuery(days ?? 90, branchId));
            return Results.Ok(ApiResponse<AbcClassificationReportDto>.Ok(result));
        })
        .WithName("GetAbcClassificationReport");

        group.MapGet("/export/stock-levels", async (
            [FromQuery] Guid? branchId,
            [FromQuery] Guid? storeId,
            ISender sender) =>
        {
            var result = await sender.Send(new ExportStockLevelsQuery(branchId, storeId));
            // Not wrapped in ApiResponse: the bytes go out as text/csv, and FileName becomes the
            // download name in the Content-Disposition header.
            return Results.File(result.CsvBytes, "text/csv", result.FileName);
        })
        .WithName("ExportStockLevels");

        group.MapGet("/supplier-performance", async (
            [FromQuery] int? days,
            ISender sender) =>
        {
            // The only input is the look-back window, which defaults to 90 days.
            var result = await sender.Send(new SupplierPerformanceQuery(days ?? 90));
            return Results.Ok(ApiResponse<SupplierPerformanceReportDto>.Ok(result));
        })
        .WithName("GetSupplierPerformanceReport");

        group.MapPost("/import", async (
            [FromBody] BulkImportInventoryCommand command,
            ISender sender) =>
        {
            // The JSON body is bound directly to the command and sent as is, with no changes made
            // here.
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<ImportResultDto>.Ok(result));
        })
        .WithName("BulkImportInventory");

        // Shift Waste Report
        group.MapGet("/shift-waste", async (
            [FromQuery] Guid? shiftId,
            [FromQuery] DateOnly? fromDate,
            [FromQuery] DateOnly? toDate,
            [FromQuery] Guid? branchId,
            ISender sender) =>
        {
            // Unlike the COGS route, null dates are not replaced with today here; they reach the
            // query as null.
            var result = await sender.Send(new ShiftWasteQuery(shiftId, fromDate, toDate, branchId));
            return Results.Ok(ApiResponse<ShiftWasteReportDto>.Ok(result));
        })
        .WithName("GetShiftWasteReport");

        // Production Plan
        group.MapPost("/production-plan", async (
            [FromBody] ProductionPlanQuery query,
            ISender sender) =>
        {
            // Although a query, it arrives as a POST body and is sent without changes.
            var result = await sender.Send(query);
            return Results.Ok(ApiResponse<ProductionPlanResultDto>.Ok(result));
        })
        .WithName("GetProductionPlan");
    }
}
