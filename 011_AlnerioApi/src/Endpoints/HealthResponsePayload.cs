using System.Reflection;

namespace Alnerio.Api.Endpoints;

/// <summary>
/// Minimal liveness payload — deliberately carries no database or store
/// information, only the status and the version.
/// </summary>
public static class HealthResponsePayload
{
    public const string HealthyStatus = "Healthy";

    /// <summary>
    /// Resolves the version on every call, so each health response reports the running assembly.
    /// </summary>
    public static object Healthy() => Create(ResolveVersion());

    public static object Create(string version) =>
        new
        {
            status = HealthyStatus,
            version,
        };

    public static string ResolveVersion()
    {
        var assembly = typeof(HealthResponsePayload).Assembly;
        // Prefers the informational version, falls back to the file version, and reports "0.0.0"
        // when neither attribute is present, so the payload always carries a version string.
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
            ?? "0.0.0";
    }
}
