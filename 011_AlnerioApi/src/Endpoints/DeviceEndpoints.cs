/*
 * Maps device-management routes that turn each request into a mediator command or query sent
 * through ISender, passing the request's cancellation token along and wrapping the result in an
 * ApiResponse envelope. Only the host-token exchange is anonymous and rate limited under the
 * "auth" policy; the other five routes sit in the /api/devices group, which requires
 * authorization. The records at the end are the JSON bodies bound by the POST routes.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Devices.Commands;
using Alnerio.Application.Devices.DTOs;
using Alnerio.Application.Devices.Queries;
using Alnerio.Devices.Abstractions;
using Alnerio.Mediation;

namespace Alnerio.Api.Endpoints;

public static class DeviceEndpoints
{
    public static void MapDeviceEndpoints(this IEndpointRouteBuilder app)
    {
        // Mapped on app rather than on the group below, so it skips the group's authorization; a
        // host trades its registration token for a host token.
        app.MapPost("/api/devices/hosts/token", async (
            IssueHostTokenRequest body,
            ISender sender,
            CancellationToken ct) =>
        {
            var result = await sender.Send(new IssueHostTokenCommand(body.RegistrationToken), ct);
            return Results.Ok(ApiResponse<HostTokenDto>.Ok(result));
        })
        .AllowAnonymous()
        .RequireRateLimiting("auth")
        .WithName("IssueDeviceHostToken");

        // Every route mapped on this group inherits the prefix, the Devices tag and the
        // authorization requirement.
        var group = app.MapGroup("/api/devices")
            .WithTags("Devices")
            .RequireAuthorization();

        group.MapGet("/hosts", async (ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new ListHostsQuery(), ct);
            return Results.Ok(ApiResponse<IReadOnlyList<HostDto>>.Ok(result));
        })
        .WithName("ListDeviceHosts");

        // hostId is bound from the route as an unconstrained string and passed to the query
        // unchanged.
        group.MapGet("/hosts/{hostId}/discovered", async (string hostId, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new GetDiscoveredDevicesQuery(hostId), ct);
            return Results.Ok(ApiResponse<HostDiscoveredDto>.Ok(result));
        })
        .WithName("GetDiscoveredDevices");

        group.MapPost("/hosts/{hostId}/rescan", async (string hostId, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(new RescanHostCommand(hostId), ct);
            return Results.Ok(ApiResponse<HostDiscoveredDto>.Ok(result));
        })
        .WithName("RescanDeviceHost");

        // Takes the target till's TerminalId from the body; the literal "server" segment keeps
        // this route separate from the {hostId} routes.
        group.MapPost("/hosts/server/move-to-till", async (
            MoveServerPrintersRequest body,
            ISender sender,
            CancellationToken ct) =>
        {
            var result = await sender.Send(new MoveServerPrintersToTillCommand(body.TerminalId), ct);
            return Results.Ok(ApiResponse<ServerPrintersMoveResultDto>.Ok(result));
        })
        .WithName("MoveServerPrintersToTill");

        group.MapPost("/test", async (
            TestDeviceRequest body,
            ISender sender,
            CancellationToken ct) =>
        {
            // DeviceType and Action are forwarded as raw strings, so their accepted values are set
            // by the command handler.
            var result = await sender.Send(new TestDeviceCommand(body.DeviceId, body.DeviceType, body.Action), ct);
            return Results.Ok(ApiResponse<DeviceTestResult>.Ok(result));
        })
        .WithName("TestDevice");
    }
}

/// <summary>
/// Body shapes for the POST routes, bound from JSON by property name.
/// </summary>
public sealed record TestDeviceRequest(Guid DeviceId, string DeviceType, string Action);

public sealed record IssueHostTokenRequest(string RegistrationToken);

public sealed record MoveServerPrintersRequest(Guid TerminalId);
