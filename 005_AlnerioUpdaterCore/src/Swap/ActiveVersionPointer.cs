using System.Text;

namespace Alnerio.Updater.Core.Swap;

/// <summary>
/// Atomic active-version pointer file. The pointer file stores a single
/// version string; versions are swapped by writing a temp file in the same
/// parent directory and renaming over the pointer.
/// </summary>
public sealed class ActiveVersionPointer
{
    private readonly string _pointerPath;
    private readonly string _tempPath;

    public ActiveVersionPointer(string pointerPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pointerPath);

        _pointerPath = pointerPath;
        _tempPath = pointerPath + ".tmp";
    }

    public string PointerPath => _pointerPath;

    public string TempPath => _tempPath;

    public bool Exists => File.Exists(_pointerPath);

    /// <summary>
    /// Returns the current active version, or <c>null</c> if no pointer file
    /// is present (clean install with no successfully-applied updates yet).
    /// Leading/trailing whitespace is trimmed before returning so a trailing
    /// newline does not desync against an exact-string version comparison.
    /// </summary>
    public string? Read()
    {
        if (!File.Exists(_pointerPath))
        {
            return null;
        }

        return File.ReadAllText(_pointerPath, Encoding.UTF8).Trim();
    }

    /// <summary>
    /// Writes the version atomically: temp file in the same parent directory
    /// + flush-to-disk + <c>File.Move(overwrite: true)</c>, so observers see
    /// the old pointer or the new pointer, never half-written bytes.
    /// The version string is not validated against any wider semantics.
    /// </summary>
    public void Write(string version)
    {
        ValidateVersion(version);

        var parent = Path.GetDirectoryName(_pointerPath);
        if (!string.IsNullOrEmpty(parent))
        {
            Directory.CreateDirectory(parent);
        }

        using (var stream = new FileStream(_tempPath, FileMode.Create, FileAccess.Write))
        {
            stream.Write(Encoding.UTF8.GetBytes(version));
            stream.Flush(flushToDisk: true);
        }

        File.Move(_tempPath, _pointerPath, overwrite: true);
    }

    /// <summary>
    /// Removes both the pointer and any in-flight temp file.
    /// </summary>
    public void Delete()
    {
        if (File.Exists(_pointerPath))
        {
            File.Delete(_pointerPath);
        }

        if (File.Exists(_tempPath))
        {
            File.Delete(_tempPath);
        }
    }

    private static void ValidateVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            throw new ArgumentException("active version must be non-empty", nameof(version));
        }

        // Defensive: reject the obviously-unsafe shapes (such as "../foo" or
        // "C:\x") here rather than relying on every caller to remember.
        if (version.Contains("..", StringComparison.Ordinal) ||
            version.IndexOfAny(UnsafeChars) >= 0)
        {
            throw new ArgumentException(
                $"active version '{version}' contains unsafe characters (no path separators, ':', '..', newline)",
                nameof(version));
        }
    }

    private static readonly char[] UnsafeChars = ['/', '\\', ':', '\n', '\r', '\0'];
}
