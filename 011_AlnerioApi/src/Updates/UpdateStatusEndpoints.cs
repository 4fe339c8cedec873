using Alnerio.Application.Common.Models;
using Alnerio.Update.Client;

namespace Alnerio.Api.Updates;

/// <summary>
/// Update availability status (UPDATE_REDESIGN.md §9) — mapped for real on platform builds (no
/// Cloud gate).
///
/// Public and local-only like the other <c>/api/*</c> routes. A read-only update-status surface
/// (no secrets — a version string, a release sequence, a kind and a timestamp), so it is mapped
/// anonymously.
/// </summary>
public static class UpdateStatusEndpoints
{
    public static void MapUpdateStatusEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/update/status", (UpdateAvailabilityState availability) =>
        {
            var current = availability.Current;
            // No noticed update gives UpdateAvailable false with every other field null, never a
            // partially filled DTO.
            var dto = current is null
                ? new UpdateStatusDto(false, null, null, null, null)
                : new UpdateStatusDto(true, current.Version, current.ReleaseSequence, current.Kind, current.NoticedAt);
            // Always 200 with the ApiResponse wrapper; "no update" is told by the payload, not the
            // status code.
            return Results.Ok(ApiResponse<UpdateStatusDto>.Ok(dto));
        })
        .AllowAnonymous()
        .WithName("GetUpdateStatus")
        .WithTags("Meta");
    }

    /// <param name="UpdateAvailable">True when an update has been NOTICED and confirmed
    /// APPLICABLE this process; false between polls. "Available", not "restart requested"
    /// (UPDATE_REDESIGN.md §3.3) — this client never stops or restarts anything.</param>
    /// <param name="Version">The applicable update's version; null when none.</param>
    /// <param name="ReleaseSequence">The applicable update's global release sequence; null when none.</param>
    /// <param name="Kind">full|hotfix|platform; null when none noted this process.</param>
    /// <param name="NoticedAt">When THIS branch first noted it. null when none noted this process.</param>
    private sealed record UpdateStatusDto(bool UpdateAvailable, string? Version, long? ReleaseSequence, string? Kind, DateTimeOffset? NoticedAt);
}
