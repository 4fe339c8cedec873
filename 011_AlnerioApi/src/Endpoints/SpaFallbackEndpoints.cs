namespace Alnerio.Api.Endpoints;

public static class SpaFallbackEndpoints
{
    // Requests not matched by any other route fall through to index.html so
    // the client-side router can resolve the page. Paths under /api and paths
    // naming a file (with an extension) are excluded by the pattern.
    public const string Pattern = "{*path:nonfile:regex(^(?!api($|/)))}";

    public static IEndpointConventionBuilder MapSpaFallback(this IEndpointRouteBuilder app)
    {
        return app.MapFallback(Pattern, async (HttpContext ctx) =>
        {
            // These three headers stop browsers and proxies from caching index.html, so clients
            // fetch the current start page.
            ctx.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            ctx.Response.Headers["Pragma"] = "no-cache";
            ctx.Response.Headers["Expires"] = "0";
            ctx.Response.ContentType = "text/html; charset=utf-8";
            var env = ctx.RequestServices.GetRequiredService<IWebHostEnvironment>();
            var indexPath = Path.Combine(env.WebRootPath, "index.html");
            // WebRootPath must be set and contain index.html for this fallback to return a page.
            await ctx.Response.SendFileAsync(indexPath);
        });
    }
}
