using Microsoft.AspNetCore.Http.Features;

namespace Alnerio.Api.Middleware;

/// <summary>
/// Adds a middleware at the front of the pipeline that gives bodiless POST/PUT/PATCH requests under
/// /api a JSON content type, so endpoints that bind a JSON body accept them.
/// </summary>
public sealed class BodilessApiWriteStartupFilter : IStartupFilter
{
    /// <inheritdoc />
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
    {
        app.Use((context, nextMiddleware) =>
        {
            // Known non-empty bodies (ContentLength > 0) are left entirely alone.
            if (context.Features.Get<IHttpRequestBodyDetectionFeature>()?.CanHaveBody != true ||
                context.Request.ContentLength == 0)
            {
                Normalize(context.Request);
            }

            return nextMiddleware(context);
        });

        // Registered before the rest of the pipeline so the content type is set before routing and
        // model binding read it.
        next(app);
    };

    internal static void Normalize(HttpRequest request)
    {
        if (!string.IsNullOrEmpty(request.ContentType))
        {
            return;
        }

        if (!HttpMethods.IsPost(request.Method) &&
            !HttpMethods.IsPut(request.Method) &&
            !HttpMethods.IsPatch(request.Method))
        {
            return;
        }

        if (!request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A chunked body has no Content-Length, so Transfer-Encoding also marks a real body whose
        // own type must not be overwritten.
        if (request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0)
        {
            return;
        }

        request.ContentType = "application/json";
    }
}
