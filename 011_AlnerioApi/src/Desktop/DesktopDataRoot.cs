/*
 * Derives a data root as the parent of the folder that holds the database file, and the
 * print-output folder under it.
 */
namespace Alnerio.Api.Desktop;

/// <summary>Directory resolution for a desktop app-data/data database file.</summary>
public static class DesktopDataRoot
{
    public static string FromSqliteDbPath(string dbPath)
    {
        string fullFilePath = Path.GetFullPath(dbPath);
        string folder = Path.GetDirectoryName(fullFilePath) ?? ".";
        // For example "C:\App\data\shop.db" gives the folder "C:\App\data" and the root "C:\App";
        // at a drive root the folder itself is returned.
        return Directory.GetParent(folder)?.FullName ?? folder;
    }

    public static string PrintOutputFor(string dataRoot) => Path.Combine(dataRoot, "print-output");
}
