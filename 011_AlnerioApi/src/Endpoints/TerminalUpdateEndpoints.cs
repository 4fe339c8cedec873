using Microsoft.AspNetCore.Http.HttpResults;
using Alnerio.Api.Updates;

namespace Alnerio.Api.Endpoints;

/// <summary>
/// Lee el manifiesto de actualización del terminal que hay en wwwroot
/// y lo devuelve ensamblado con la URL base pública de la petición.
/// </summary>
public static class TerminalUpdateEndpoints
{
    public const string ManifestRoute = "/api/terminal-update/latest.json";

    /// <summary>
    /// This route sits outside the terminals group and is anonymous, since terminals look for their
    /// newest installer here.
    /// </summary>
    public static void MapTerminalUpdateEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet(ManifestRoute, (HttpContext ctx, IWebHostEnvironment env) =>
        {
            var descriptor = TerminalUpdateManifest.TryRead(env.WebRootPath);
            if (descriptor is null)
            {
                // Sin manifiesto el endpoint responde 204: no hay
                // actualización disponible.
                return Results.NoContent();
            }

            // The cache is disabled so that terminals never reuse an old manifest after a new
            // installer is published.
            ctx.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            // The base URL is built from the scheme and host of each request, so the rendered
            // manifest follows whatever address the client used.
            var publicBaseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
            return Results.Json(TerminalUpdateManifest.Render(descriptor, publicBaseUrl));
        })
        .AllowAnonymous()
        .WithName("GetTerminalUpdateManifest")
        .WithTags("Meta");
    }
}
