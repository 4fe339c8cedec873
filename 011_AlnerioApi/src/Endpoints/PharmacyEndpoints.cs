/*
 * Exposes pharmacy batch recalls and destruction records under /api/pharmacy by passing each
 * request through the mediator. POST routes bind a command from the JSON body, while list routes
 * build a query from optional query-string values. Paging defaults to page 1 with 20 items when
 * omitted. Each result is wrapped in ApiResponse and returned with 200 OK.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.Commands;
using Alnerio.Application.Inventory.Queries.Reports;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

public static class PharmacyEndpoints
{
    public static void MapPharmacyEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/pharmacy")
            .WithTags("Pharmacy")
            .RequireAuthorization();

        group.MapPost("/recalls", async (InitiateBatchRecallCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<BatchRecallDto>.Ok(result));
        })
        .WithName("InitiateBatchRecall");

        // The guid constraint means a non-GUID id does not match this route. The body is optional,
        // so a missing body sends null notes.
        group.MapPost("/recalls/{id:guid}/resolve", async (Guid id, ResolveBatchRecallRequest? body, ISender sender) =>
        {
            var result = await sender.Send(new ResolveBatchRecallCommand(id, body?.Notes));
            return Results.Ok(ApiResponse<BatchRecallDto>.Ok(result));
        })
        .WithName("ResolveBatchRecall");

        group.MapGet("/recalls", async (
            int? page,
            int? pageSize,
            string? status,
            ISender sender) =>
        {
            // For example, ?pageSize=50 yields page 1 with 50 items, and status is passed
            // unchanged, or null when absent.
            var result = await sender.Send(new BatchRecallListQuery(
                page ?? 1,
                pageSize ?? 20,
                status));
            return Results.Ok(ApiResponse<PagedResult<BatchRecallDto>>.Ok(result));
        })
        .WithName("ListBatchRecalls");

        group.MapPost("/destructions", async (RecordDestructionCommand command, ISender sender) =>
        {
            var result = await sender.Send(command);
            return Results.Ok(ApiResponse<DestructionLogDto>.Ok(result));
        })
        .WithName("RecordDestruction");

        group.MapGet("/destructions", async (
            int? page,
            int? pageSize,
            Guid? itemId,
            Guid? recallId,
            ISender sender) =>
        {
            // The itemId and recallId filters stay null when omitted and are passed alongside the
            // paging defaults.
            var result = await sender.Send(new DestructionLogListQuery(
                page ?? 1,
                pageSize ?? 20,
                itemId,
                recallId));
            return Results.Ok(ApiResponse<PagedResult<DestructionLogDto>>.Ok(result));
        })
        .WithName("ListDestructions");
    }
}

/// <summary>
/// Optional body for the resolve route, carrying only free-text notes.
/// </summary>
public record ResolveBatchRecallRequest(string? Notes);
