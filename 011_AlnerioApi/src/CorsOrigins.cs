namespace Alnerio.Api;

/// <summary>
/// Resolves the browser origins allowed to call the API. `Cors:AllowedOrigins` is an
/// explicit list, because credentialed CORS cannot say "any origin". In Development the local
/// dev-server origins are merged in as well.
/// </summary>
public static class CorsOrigins
{
    /// <summary>Local dev-server origins, merged in Development. Any other localhost port fails
    /// CORS.</summary>
    public static readonly string[] DevelopmentOrigins = ["http://localhost:5173", "http://localhost:1420"];

    public static string[] Resolve(IConfiguration configuration, bool isDevelopment)
    {
        string[]? configured = configuration.GetSection("Cors:AllowedOrigins").Get<string[]>();
        List<string> origins = configured?
            .Where(o => !string.IsNullOrWhiteSpace(o))
            .Select(o => o.Trim().TrimEnd('/'))
            .ToList() ?? [];

        if (isDevelopment)
        {
            origins.AddRange(DevelopmentOrigins);
        }

        // Duplicates differing only in case collapse to the first seen, so a configured origin
        // keeps its spelling over a dev origin.
        return origins.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
