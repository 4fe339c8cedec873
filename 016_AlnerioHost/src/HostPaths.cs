namespace Alnerio.Host;

/// <summary>
/// Where the host keeps its on-disk state and its evidence.
/// </summary>
public static class HostPaths
{
    /// <summary>
    /// Per-user local application data.
    /// </summary>
    public static string Root
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alnerio", "Host");

    /// <summary>Where the print transport writes its per-job output.</summary>
    public static string PrintOutputRoot => Path.Combine(Root, "print-output");

    /// <summary>Where this host records the jobs it has already printed, per registration.</summary>
    public static string PrintedJobsFile(string registrationKey)
        => Path.Combine(Root, "printed-jobs." + registrationKey + ".json");
}
