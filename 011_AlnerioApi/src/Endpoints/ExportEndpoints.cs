/*
 * Maps eight authenticated GET routes under /api/export. Each route turns optional from/to query
 * dates into a mediator query and returns the resulting bytes as a CSV download. Every handler
 * follows the same shape: bind the query string, send the query through ISender, then pass
 * CsvBytes and FileName to Results.File. Only the stock-movements route takes an extra filter, a
 * store id.
 */
using Alnerio.Application.Export;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

public static class ExportEndpoints
{
    public static void MapExportEndpoints(this IEndpointRouteBuilder app)
    {
        // The group applies the Export tag and the authorization requirement to every route mapped
        // on it below, so a new export added to group inherits both.
        var group = app.MapGroup("/api/export")
            .WithTags("Export")
            .RequireAuthorization();

        // from and to are nullable, so a request without them binds null and passes it on
        // unchanged; the query decides what an open range means.
        group.MapGet("/tickets", async (DateOnly? from, DateOnly? to, ISender sender) =>
        {
            var f = await sender.Send(new ExportTicketsQuery(from, to));
            // The third argument becomes the download file name sent to the client.
            return Results.File(f.CsvBytes, "text/csv", f.FileName);
        }).WithName("ExportTickets");

        group.MapGet("/ticket-lines", async (DateOnly? from, DateOnly? to, ISender sender) =>
        {
            var f = await sender.Send(new ExportTicketLinesQuery(from, to));
            return Results.File(f.CsvBytes, "text/csv", f.FileName);
        }).WithName("ExportTicketLines");

        group.MapGet("/payments", async (DateOnly? from, DateOnly? to, ISender sender) =>
        {
            var f = await sender.Send(new ExportPaymentsQuery(from, to));
            return Results.File(f.CsvBytes, "text/csv", f.FileName);
        }).WithName("ExportPayments");

        group.MapGet("/products", async (DateOnly? from, DateOnly? to, ISender sender) =>
        {
            var f = await sender.Send(new ExportProductsQuery(from, to));
            return Results.File(f.CsvBytes, "text/csv", f.FileName);
        }).WithName("ExportProducts");

        // storeId is optional like the dates; when it is absent the query receives null.
        group.MapGet("/stock-movements", async (DateOnly? from, DateOnly? to, Guid? storeId, ISender sender) =>
        {
            var f = await sender.Send(new ExportStockMovementsQuery(from, to, storeId));
            return Results.File(f.CsvBytes, "text/csv", f.FileName);
        }).WithName("ExportStockMovements");

        group.MapGet("/shifts", async (DateOnly? from, DateOnly? to, ISender sender) =>
        {
            var f = await sender.Send(new ExportShiftsQuery(from, to));
            return Results.File(f.CsvBytes, "text/csv", f.FileName);
        }).WithName("ExportShifts");

        group.MapGet("/cash-movements", async (DateOnly? from, DateOnly? to, ISender sender) =>
        {
            var f = await sender.Send(new ExportCashMovementsQuery(from, to));
            return Results.File(f.CsvBytes, "text/csv", f.FileName);
        }).WithName("ExportCashMovements");

        group.MapGet("/audit-log", async (DateOnly? from, DateOnly? to, ISender sender) =>
        {
            var f = await sender.Send(new ExportAuditLogQuery(from, to));
            return Results.File(f.CsvBytes, "text/csv", f.FileName);
        }).WithName("ExportAuditLog");
    }
}
