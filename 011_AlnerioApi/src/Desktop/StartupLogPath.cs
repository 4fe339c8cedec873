namespace Alnerio.Api.Desktop;

/// <summary>
/// Resolves where the desktop host's early-stage startup log lives. Plain path work only, so it can run
/// before any configuration or logging exists.
/// </summary>
public static class StartupLogPath
{
    /// <summary>The log's file name.</summary>
    public const string FileName = "startup.log";

    /// <summary>
    /// Resolves the early-stage startup log path. <paramref name="args"/> are the raw process args.
    /// </summary>
    /// <returns>
    /// With a usable <c>--db-path</c> (either <c>--db-path &lt;value&gt;</c> or <c>--db-path=&lt;value&gt;</c>),
    /// <c>logs\startup.log</c> under that database's data root; otherwise, or when that path cannot be
    /// resolved, <c>Alnerio\logs\startup.log</c> under the common application data folder.
    /// </returns>
    public static string Resolve(string[] args)
    {
        string? inlineDbPath = DbPathFrom(args);

        // Next to the database the host was started with.
        string? trimmedInlineDbPath = inlineDbPath?.Trim();
        // An argument that is only whitespace counts as absent, and the shared default is used.
        if (!string.IsNullOrWhiteSpace(trimmedInlineDbPath))
        {
            try
            {
                return Path.Combine(
                    DesktopDataRoot.FromSqliteDbPath(trimmedInlineDbPath),
                    "logs",
                    StartupLogPath.FileName);
            }
            catch (Exception ex) when (
                ex is ArgumentException
                    or NotSupportedException
                    or PathTooLongException)
            {
                // An unusable database path falls through to the shared default.
            }
        }

        // No configuration is read here, because this runs before configuration exists.
        string sharedRoot = Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(
            sharedRoot,
            "Alnerio",
            "logs",
            StartupLogPath.FileName);
    }

    /// <summary>
    /// Reads the raw <c>--db-path</c> argument (either the space-separated or
    /// <c>--db-path=&lt;value&gt;</c> spelling). Returns null when it is absent or has no value.
    /// </summary>
    private static string? DbPathFrom(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--db-path")
            {
                // A trailing "--db-path" with no value gives null rather than going on to look at
                // later arguments.
                if (i + 1 >= args.Length)
                {
                    return null;
                }

                // The first "--db-path" found wins, and the next argument is taken even if it
                // looks like another flag.
                return args[i + 1];
            }

            if (args[i].StartsWith("--db-path=", StringComparison.Ordinal))
            {
                // "--db-path=C:\x.db" gives "C:\x.db"; "--db-path=" gives an empty string, which
                // the caller treats as absent.
                return args[i][("--db-path".Length + 1)..];
            }
        }

        return null;
    }
}
