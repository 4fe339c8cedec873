/*
 * Maps the terminal routes under /api/terminals. Each handler turns its request into a command or
 * query, sends it through ISender, and returns 200 with the result wrapped in ApiResponse.Ok. The
 * pairing-context, pair and pair-local routes allow anonymous callers but are limited by the
 * "auth" rate-limiting policy. Every other route requires authorization.
 */
using Alnerio.Api.Desktop;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Identity.Commands;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Application.Identity.Queries;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace Alnerio.Api.Endpoints;

public static class TerminalEndpoints
{
    public static void MapTerminalEndpoints(this IEndpointRouteBuilder app)
    {
        // Routes added to this group inherit the prefix and the tag, but not authorization, so
        // each route must declare its own.
        var group = app.MapGroup("/api/terminals")
            .WithTags("Terminals");

        group.MapGet("/pairing-info", async (ISender sender) =>
        {
            var result = await sender.Send(new GetTerminalPairingInfoQuery());
            return Results.Ok(ApiResponse<TerminalPairingInfoDto>.Ok(result));
        })
        .RequireAuthorization()
        .WithName("GetTerminalPairingInfo");

        group.MapPost("/pairing/resume", async (ISender sender) =>
        {
            var session = await sender.Send(new ResumePairingCommand());
            return Results.Ok(ApiResponse<TerminalPairingInfoDto>.Ok(session));
        })
        .RequireAuthorization()
        .WithName("ResumeTerminalPairing");

        group.MapGet("/pairing-context", async (ISender sender) =>
        {
            var result = await sender.Send(new GetPairingContextQuery());
            return Results.Ok(ApiResponse<PairingContextDto>.Ok(result));
        })
        .AllowAnonymous()
        .RequireRateLimiting("auth")
        .WithName("GetTerminalPairingContext");

        // The command is bound from the JSON body.
        group.MapPost("/pair", async (PairTerminalCommand command, HttpContext http, ISender sender) =>
        {
            // The with expression copies the bound command and overwrites any ClientIp the client
            // sent with the connection's remote address, which is null when the address is
            // unknown.
            var result = await sender.Send(command with
            {
                ClientIp = http.Connection.RemoteIpAddress?.ToString()
            });
            return Results.Ok(ApiResponse<PairTerminalResponse>.Ok(result));
        })
        .AllowAnonymous()
        .RequireRateLimiting("auth")
        .WithName("PairTerminal");

        // The body is nullable, so a request without a body still reaches the handler, and
        // TerminalName is then null.
        group.MapPost("/pair-local", async (PairLocalTerminalRequest? body, HttpContext http, ISender sender) =>
        {
            // LocalPairingGate.Require is checked against the request before any command is sent.
            LocalPairingGate.Require(http);
            var result = await sender.Send(new PairLocalTerminalCommand(
                body?.TerminalName,
                Environment.MachineName));
            return Results.Ok(ApiResponse<PairTerminalResponse>.Ok(result));
        })
        .AllowAnonymous()
        .RequireRateLimiting("auth")
        .WithName("PairLocalTerminal");

        group.MapGet("/shell-policy", async (
            HttpContext http,
            ISender sender) =>
        {
            // A missing X-Alnerio-Terminal-Registration header reaches the query as an empty string,
            // not null.
            var result = await sender.Send(new GetTerminalShellPolicyQuery(
                http.Request.Headers["X-Alnerio-Terminal-Registration"].ToString()));
            return Results.Ok(ApiResponse<TerminalShellPolicyDto>.Ok(result));
        })
        .RequireAuthorization()
        .WithName("GetTerminalShellPolicy");

        // The empty pattern maps GET on the group root, /api/terminals itself.
        group.MapGet("", async (ISender sender) =>
        {
            var terminals = await sender.Send(new ListTerminalsQuery());
            return Results.Ok(ApiResponse<List<TerminalDto>>.Ok(terminals));
        })
        .RequireAuthorization()
        .WithName("ListTerminals");

        // Because of the guid constraint, a segment that is not a GUID does not match this route.
        group.MapPut("/{terminalId:guid}", async (Guid terminalId, UpdateTerminalRequest body, ISender sender) =>
        {
            // Every body field is passed through unchanged. An omitted KeepBoundPrinter defaults
            // to false, and the other omitted optional fields arrive as null.
            var terminal = await sender.Send(new UpdateTerminalCommand(
                terminalId,
                body.Name,
                body.BoundPrinterId,
                body.HasDrawer,
                body.DrawerTerminalId,
                body.Kind,
                body.ForceFullscreen,
                body.KeepBoundPrinter));
            return Results.Ok(ApiResponse<TerminalDto>.Ok(terminal));
        })
        .RequireAuthorization()
        .WithName("UpdateTerminal");

        // Revoca en vez de eliminar. <c>confirmOpenShift</c> deja constancia
        // de que el staff ya vio el aviso sobre decisiones abiertas.
        group.MapDelete("/{terminalId:guid}", async (
            Guid terminalId,
            bool? confirmOpenShift,
            ISender sender) =>
        {
            // When the confirmOpenShift query parameter is absent, false is sent instead.
            await sender.Send(new RevokeTerminalCommand(
                terminalId,
                confirmOpenShift ?? false));
            // Revocation returns no value, so an empty object is sent as the response data to keep
            // the ApiResponse shape.
            return Results.Ok(ApiResponse<object>.Ok(new { }));
        })
        .RequireAuthorization()
        .WithName("RevokeTerminal");
    }
}

/// <summary>
/// Edición de un terminal registrado. El nombre lo edita el staff — un
/// tablet con "Caja TABLET_#BA415F" no se identifica al renombrar una
/// caja. <c>BoundPrinterId = null</c> lo desvincula.
/// </summary>
public record UpdateTerminalRequest(
    string? Name,
    Guid? BoundPrinterId,
    bool? HasDrawer = null,
    Guid? DrawerTerminalId = null,
    string? Kind = null,
    bool? ForceFullscreen = null,
    bool KeepBoundPrinter = false);

/// <summary>
/// La clave del nombre en el emparejamiento local es `terminalName`.
/// </summary>
public record PairLocalTerminalRequest(string? TerminalName);
