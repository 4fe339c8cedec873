using System;
using System.Globalization;
using System.IO;

namespace Alnerio.Update.Client;

/// <summary>
/// Reads the executor-owned committed-sequence witness
/// (<c>&lt;data-root&gt;/Updates/State/highest-applied-sequence</c>) so the
/// updater can recover through its highest-applied path when the acceptance
/// store itself cannot answer. The file is written only by the privileged
/// two-step commit in the sibling executor project — this reader stays
/// independent of it (no project reference); the format is a wire contract:
/// one integer, nothing else. Reading is a safe default: a missing or
/// unreadable file reads as 0.
/// </summary>
public static class CommittedSequenceFile
{
    /// <summary>File name under <c>Updates/State/</c>.</summary>
    public const string FileName = "highest-applied-sequence";

    /// <summary>
    /// Absolute witness path under a data root.
    /// </summary>
    public static string PathUnder(string dataRoot) =>
        Path.Combine(dataRoot, "Updates", "State", FileName);

    /// <summary>
    /// Reads the committed sequence; 0 when the file is missing, empty,
    /// corrupt, or unreadable.
    /// </summary>
    public static long Read(string path)
    {
        // A blank path reads as "nothing committed", the same safe default as a missing file, so
        // callers never need to check first.
        if (string.IsNullOrWhiteSpace(path))
        {
            return 0;
        }

        try
        {
            if (!File.Exists(path))
            {
                return 0;
            }

            // Zero and negative values are folded into 0, so a caller can treat any positive
            // result as a real committed release number.
            return long.TryParse(File.ReadAllText(path).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence) && sequence > 0
                ? sequence
                : 0;
        }
        catch (IOException)
        {
            // A file caught mid-write by the executor can be briefly locked; treating that as 0
            // defers to the acceptance store for this tick instead of failing it.
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
