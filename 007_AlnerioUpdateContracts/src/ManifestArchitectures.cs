namespace Alnerio.Update.Contracts;

/// <summary>
/// The two architecture strings, platform-neutral — <c>linux-x64</c> /
/// <c>linux-arm64</c> combine the OS family with the architecture downstream
/// (NFR-003).
/// </summary>
public static class ManifestArchitectures
{
    /// <summary>
    /// Matched exactly and case-sensitively; values carrying an OS prefix, such as linux-x64, are
    /// not known here.
    /// </summary>
    public const string X64 = "x64";
    public const string Arm64 = "arm64";

    /// <summary>True for a recognized architecture string.</summary>
    public static bool IsKnown(string value) => value == X64 || value == Arm64;
}
