namespace Alnerio.Application.Setup;

/// <summary>Values of <see cref="SetupOutcomeDto.Starter"/>.</summary>
public static class SetupStarterOutcomes
{
    public const string Applied = "Applied";
    public const string Renamed = "Renamed";
    public const string Kept    = "Kept";
    /// <summary>
    /// Callers compare outcomes by exact string, so these values must stay as written.
    /// </summary>
    public const string Skipped = "Skipped";

    /// <summary>The closed set of outcomes.</summary>
    public static readonly IReadOnlyList<string> All = [Applied, Renamed, Kept, Skipped];
}
