/*
 * Registers read-only report routes under /api/reports. Each route turns query-string values into
 * a query object and dispatches it through the mediator's ISender. Missing paging values and dates
 * are filled with defaults before dispatch. Date defaults come from the business calendar
 * provider's Today(), which is fetched on each request. Every handler wraps the mediator's result
 * in ApiResponse<T>.Ok inside a 200 response, so clients see one envelope shape across all
 * reports.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Financials.Queries;
using Alnerio.Application.Identity.Queries;
using Alnerio.Application.POS.Queries;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Mvc;

namespace Alnerio.Api.Endpoints;

public static class ReportsEndpoints
{
    public static void MapReportsEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group applies to every route mapped below, so no single
        // report needs its own authorization call.
        var group = app.MapGroup("/api/reports")
            .WithTags("Reports")
            .RequireAuthorization();

        group.MapGet("/financial-transactions", async (
            [FromQuery] int? page,
            [FromQuery] int? pageSize,
            [FromQuery] DateOnly? fromDate,
            [FromQuery] DateOnly? toDate,
            [FromQuery] string? types,
            ISender sender) =>
        {
            // Omitted paging falls back to page 1 with 50 rows. The types filter is forwarded as
            // the raw query string, unparsed, and is left for the query to interpret.
            var result = await sender.Send(new ListFinancialTransactionsQuery(
                page ?? 1,
                pageSize ?? 50,
                fromDate,
                toDate,
                types));
            return Results.Ok(ApiResponse<FinancialTransactionsPageDto>.Ok(result));
        })
        .WithName("ListFinancialTransactions");

        group.MapGet("/dashboard", async (ISender sender) =>
        {
            var result = await sender.Send(new GetDashboardStatsQuery());
            return Results.Ok(ApiResponse<Application.Identity.DTOs.DashboardStatsDto>.Ok(result));
        })
        .WithName("GetDashboardStats");

        group.MapGet("/daily-sales", async (
            [FromQuery] DateOnly? date,
            [FromQuery] DateOnly? toDate,
            ISender sender,
            IBusinessCalendarProvider calendar,
            CancellationToken ct) =>
        {
            // The calendar is resolved per request, so "today" follows whatever the provider
            // reports at call time rather than a value cached at startup.
            var today = (await calendar.GetAsync(ct)).Today();
            var fromDate = date ?? today;
            // Only the start date is defaulted; toDate goes through as given and may be null. For
            // example, calling with no parameters sends (today, null).
            var result = await sender.Send(new GetDailySalesQuery(fromDate, toDate));
            return Results.Ok(ApiResponse<DailySalesDto>.Ok(result));
        })
        .WithName("GetDailySales");

        group.MapGet("/product-sales", async (
            [FromQuery] DateOnly? fromDate,
            [FromQuery] DateOnly? toDate,
            [FromQuery] Guid? branchId,
            ISender sender,
            IBusinessCalendarProvider calendar,
            CancellationToken ct) =>
        {
            var today = (await calendar.GetAsync(ct)).Today();
            var from = fromDate ?? today;
            // Both ends default independently. With fromDate=2 days ago and no toDate, the range
            // runs from that date to today; with neither, it covers today only.
            var to = toDate ?? today;
            var result = await sender.Send(new GetProductSalesReportQuery(from, to, branchId));
            return Results.Ok(ApiResponse<ProductSalesReportDto>.Ok(result));
        })
        .WithName("GetProductSalesReport");

        group.MapGet("/category-sales", async (
            [FromQuery] DateOnly? fromDate,
            [FromQuery] DateOnly? toDate,
            [FromQuery] Guid? branchId,
            ISender sender,
            IBusinessCalendarProvider calendar,
            CancellationToken ct) =>
        {
            var today = (await calendar.GetAsync(ct)).Today();
            var from = fromDate ?? today;
            var to = toDate ?? today;
            var result = await sender.Send(new GetCategorySalesReportQuery(from, to, branchId));
            return Results.Ok(ApiResponse<CategorySalesReportDto>.Ok(result));
        })
        .WithName("GetCategorySalesReport");

        group.MapGet("/payment-methods", async (
            [FromQuery] DateOnly? fromDate,
            [FromQuery] DateOnly? toDate,
            [FromQuery] Guid? branchId,
            ISender sender,
            IBusinessCalendarProvider calendar,
            CancellationToken ct) =>
        {
            var today = (await calendar.GetAsync(ct)).Today();
            var from = fromDate ?? today;
            var to = toDate ?? today;
            var result = await sender.Send(new GetPaymentMethodReportQuery(from, to, branchId));
            return Results.Ok(ApiResponse<PaymentMethodReportDto>.Ok(result));
        })
        .WithName("GetPaymentMethodReport");

        group.MapGet("/hourly-sales", async (
            [FromQuery] DateOnly? date,
            [FromQuery] DateOnly? toDate,
            [FromQuery] Guid? branchId,
            ISender sender,
            IBusinessCalendarProvider calendar,
            CancellationToken ct) =>
        {
            var today = (await calendar.GetAsync(ct)).Today();
            var from = date ?? today;
            // The argument order here is (from, branchId, toDate), unlike the other reports, and
            // toDate is passed through possibly null.
            var result = await sender.Send(new GetHourlySalesReportQuery(from, branchId, toDate));
            return Results.Ok(ApiResponse<HourlySalesReportDto>.Ok(result));
        })
        .WithName("GetHourlySalesReport");

        group.MapGet("/sales-trend", async (
            [FromQuery] int? days,
            ISender sender) =>
        {
            // Without a days parameter the trend covers 7 days.
            var result = await sender.Send(new GetSalesTrendQuery(days ?? 7));
            return Results.Ok(ApiResponse<SalesTrendDto>.Ok(result));
        })
        .WithName("GetSalesTrend");
    }
}
