namespace Alnerio.Update.Contracts;

/// <summary>
/// The two flavor values a manifest may carry in its <c>flavor</c> slot. A flavor
/// authorizes exactly one product — a <c>server</c> manifest is refused by an
/// all-in-one client and vice versa (FR-055; research.md D2).
/// </summary>
public static class ManifestFlavors
{
    /// <summary>The standalone updater product (one timer; processes server and
    /// library when both are installed).</summary>
    public const string Server = "server";

    /// <summary>The future embedded-updater product (separate feed, timer, and
    /// history — never shares binaries or decision state with <see cref="Server"/>).</summary>
    public const string AllInOne = "allinone";

    /// <summary>True for a recognized flavor value.</summary>
    public static bool IsKnown(string value) => value == Server || value == AllInOne;
}
