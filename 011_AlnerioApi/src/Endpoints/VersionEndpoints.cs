/*
 * Serves an anonymous GET /api/version with the API version, a build timestamp, the fixed desktop
 * mode and whether owner setup is still pending. The version comes from assembly attributes, and
 * the build time comes from the executable's last write time.
 */
using System.Reflection;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Identity;

namespace Alnerio.Api.Endpoints;

/// <summary>
/// Version metadata for the client. Mode is fixed to desktop.
/// </summary>
public static class VersionEndpoints
{
    private const string AppMode = "desktop";

    public static void MapVersionEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/version", async (ICatalogDbContext catalogDb, CancellationToken ct) =>
        {
            var needsOwnerSetup = false;
            // Any exception from the setup check is swallowed and reported as false, so a failing
            // catalog query still lets this endpoint answer.
            try
            {
                needsOwnerSetup = await OwnerOnboarding.NeedsSetupAsync(catalogDb, ct);
            }
            catch
            {
                needsOwnerSetup = false;
            }

            var payload = new VersionDto(
                Version: ResolveVersion(),
                BuildDate: ResolveBuildDate(),
                Mode: AppMode,
                NeedsOwnerSetup: needsOwnerSetup);

            return Results.Ok(ApiResponse<VersionDto>.Ok(payload));
        })
        .AllowAnonymous()
        .WithName("GetVersion")
        .WithTags("Meta");
    }

    internal static string ResolveVersion()
    {
        var asm = typeof(VersionEndpoints).Assembly;
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var assembly = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        // The informational version is preferred, then the file version, and "0.0.0" when neither
        // attribute is present.
        return informational ?? assembly ?? "0.0.0";
    }

    internal static string ResolveBuildDate()
    {
        var entry = Path.Combine(AppContext.BaseDirectory, "Alnerio.Api.exe");
        // Uses the round-trip "O" format. When Alnerio.Api.exe is absent from the base directory,
        // the current UTC time is returned instead, so the value then changes on every request.
        return File.Exists(entry)
            ? File.GetLastWriteTimeUtc(entry).ToString("O")
            : DateTime.UtcNow.ToString("O");
    }

    private record VersionDto(string Version, string BuildDate, string Mode, bool NeedsOwnerSetup);
}
