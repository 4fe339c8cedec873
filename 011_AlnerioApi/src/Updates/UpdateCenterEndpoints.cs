/*
 * Exposes the Update Center as HTTP endpoints under one route group that requires authorization.
 * Every handler builds a query or command, sends it through the mediator's ISender, and wraps the
 * returned DTO in ApiResponse.Ok. GET routes read the overview, history, terminal versions and
 * preflight verdict, while POST routes start an update check or apply a chosen release.
 */
using System.Collections.Generic;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Updates;
using Alnerio.Application.Updates.Commands;
using Alnerio.Application.Updates.Queries;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Alnerio.Api.Updates;

/// <summary>REST surface for the Update Center screen.</summary>
public static class UpdateCenterEndpoints
{
    /// <summary>
    /// JSON body of apply-now; its ReleaseSequence is forwarded unchanged to ApplyUpdateNowCommand.
    /// </summary>
    private sealed record ApplyNowRequest(long ReleaseSequence);

    /// <summary>Registers the Update Center routes under <c>/api/update</c>.</summary>
    public static void MapUpdateCenterEndpoints(this IEndpointRouteBuilder app)
    {
        // The tag and authorization requirement set on the group apply to every route mapped below
        // it.
        var update = app.MapGroup("/api/update")
            .WithTags("Updates")
            .RequireAuthorization();

        update.MapGet("/overview", async (ISender sender) =>
        {
            UpdateOverviewDto overview = await sender.Send(new GetUpdateOverviewQuery());
            return Results.Ok(ApiResponse<UpdateOverviewDto>.Ok(overview));
        }).WithName("GetUpdateOverview");

        update.MapGet("/history", async (int? page, int? pageSize, string? outcome, ISender sender) =>
        {
            // A missing page or pageSize falls back to 1 and 25; given values, such as page=0,
            // pass through as-is, and an absent outcome stays null.
            UpdateHistoryPageDto history = await sender.Send(new GetUpdateHistoryQuery(
                page ?? 1, pageSize ?? 25, outcome));
            return Results.Ok(ApiResponse<UpdateHistoryPageDto>.Ok(history));
        }).WithName("GetUpdateHistory");

        update.MapGet("/terminals", async (ISender sender) =>
        {
            List<TerminalVersionDto> terminals = await sender.Send(new GetTerminalVersionsQuery());
            return Results.Ok(ApiResponse<List<TerminalVersionDto>>.Ok(terminals));
        }).WithName("GetUpdateTerminalVersions");

        // Static server-side preflight verdict — never attempts to apply.
        update.MapGet("/apply-preflight", async (ISender sender) =>
        {
            ApplyPreflightDto preflight = await sender.Send(new GetApplyPreflightQuery());
            return Results.Ok(ApiResponse<ApplyPreflightDto>.Ok(preflight));
        }).WithName("GetApplyPreflight");

        update.MapPost("/check", async (ISender sender) =>
        {
            CheckResultDto result = await sender.Send(new CheckForUpdatesCommand());
            return Results.Ok(ApiResponse<CheckResultDto>.Ok(result));
        }).WithName("CheckForUpdates");

        update.MapPost("/apply-now", async (ApplyNowRequest body, ISender sender) =>
        {
            // Accepted gets a null location, so the 202 response has no Location header, only the
            // wrapped result in its body.
            ApplyNowResultDto result = await sender.Send(new ApplyUpdateNowCommand(body.ReleaseSequence));
            // 202 — the apply runs asynchronously.
            return Results.Accepted((string?)null, ApiResponse<ApplyNowResultDto>.Ok(result));
        }).WithName("ApplyUpdateNow");
    }
}
