namespace Alnerio.Licensing;

/// <summary>
/// Locally generated state HMAC key material: a random GUID stored in a hidden file.
/// It is not machine identity. A missing or invalid key is self-healing: a new GUID
/// is generated and the previous key discarded, so the state store re-initializes
/// on its own.
/// </summary>
public static class StateKeyFile
{
    /// <summary>The parent directory is created if missing.</summary>
    public static string ReadOrCreate(string path)
    {
        // A parsed GUID is returned in canonical form, so case or whitespace in the file still
        // yields the same key material on every read.
        if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var existing))
        {
            return existing.ToString();
        }
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // A new key makes every existing state file fail verification, and each then reads as
        // absent.
        var id = Guid.NewGuid().ToString();
        File.WriteAllText(path, id);
        TryHarden(path);
        return id;
    }

    private static void TryHarden(string path)
    {
        try
        {
            // Hiding the file does not protect it. A failure here leaves a usable key.
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        catch
        {
            // Best effort only.
        }
    }
}
