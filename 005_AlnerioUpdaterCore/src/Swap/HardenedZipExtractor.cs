/*
 * Extracts a ZIP archive into a destination directory while checking each entry first. For each
 * entry, Extract calls RejectSpecialFile and then ResolveTargetPath before it creates any
 * directory or file, so a rejected entry writes nothing of its own. Entry count and total
 * decompressed bytes are capped; the byte count comes from the bytes actually read, not from sizes
 * the archive declares. When the byte cap is crossed, the partly written file is removed through
 * TryDelete and a ZipExtractionException is thrown.
 */
using System.IO.Compression;

namespace Alnerio.Updater.Core.Swap;

/// <summary>
/// Reparse-rejecting ZIP extractor with zip-slip and zip-bomb guards.
///
/// Every entry name is parsed by hand and every resolved path is re-proven
/// inside the destination before any byte is written. Symlink/reparse
/// entries are rejected rather than followed. A byte budget across the
/// whole archive defeats decompression bombs without trusting the declared
/// <c>UncompressedSize</c> values.
/// </summary>
public sealed class HardenedZipExtractor
{
    /// <summary>Default cap on archive entries.</summary>
    public const int DefaultMaxEntries = 4096;

    /// <summary>Default cap on total decompressed bytes (1 GiB).</summary>
    public const long DefaultMaxTotalBytes = 1L << 30;

    // High 16 bits of ExternalAttributes carry the Unix st_mode.
    private const uint UnixTypeMask = 0xF000;
    /// <summary>
    /// 0xA000 is the POSIX S_IFLNK file-type value, compared after masking with UnixTypeMask.
    /// </summary>
    private const uint UnixSymlink = 0xA000;

    // FILE_ATTRIBUTE_REPARSE_POINT — junctions and DOS-style reparse entries.
    private const uint DosReparsePoint = 0x0400;

    /// <summary>
    /// Each loop iteration reads at most this many bytes, and the byte budget is checked once per
    /// iteration.
    /// </summary>
    private const int CopyBufferSize = 81920;

    private readonly int _maxEntries;
    private readonly long _maxTotalBytes;

    public HardenedZipExtractor(
        int maxEntries = DefaultMaxEntries,
        long maxTotalBytes = DefaultMaxTotalBytes)
    {
        // Both caps must be positive; zero or a negative value throws ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxEntries);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxTotalBytes);

        _maxEntries = maxEntries;
        _maxTotalBytes = maxTotalBytes;
    }

    public int MaxEntries => _maxEntries;

    public long MaxTotalBytes => _maxTotalBytes;

    public void Extract(string zipPath, string destinationDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDir);

        // Absolute and existing before the first entry is resolved against it.
        Directory.CreateDirectory(destinationDir);
        var destRoot = Path.GetFullPath(destinationDir);
        // The trailing separator stops a sibling from passing the prefix check: with root "/out",
        // the path "/out-x/a" does not start with "/out/".
        var destPrefix = destRoot.EndsWith(Path.DirectorySeparatorChar)
            ? destRoot
            : destRoot + Path.DirectorySeparatorChar;

        using var archiveStream = File.OpenRead(zipPath);
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read);

        // This check runs before any entry is extracted. With the default cap, an archive of 4097
        // entries is refused with nothing written.
        if (archive.Entries.Count > _maxEntries)
        {
            throw new ZipExtractionException(
                $"archive has {archive.Entries.Count} entries, exceeding the cap of {_maxEntries}");
        }

        // One running total covers the whole archive, so many small entries together cannot go
        // over the cap.
        var extractedBytes = 0L;
        foreach (var entry in archive.Entries)
        {
            RejectSpecialFile(entry);
            var targetPath = ResolveTargetPath(entry.FullName, destRoot, destPrefix);

            // An entry whose FullName ends in a separator has an empty Name and is treated as a
            // directory.
            if (entry.Name.Length == 0)
            {
                // Directory entry.
                Directory.CreateDirectory(targetPath);
                continue;
            }

            var parent = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            using Stream entryStream = entry.Open();
            // FileMode.Create truncates an existing file. A later entry with the same name
            // replaces the earlier one, but both entries count toward the byte budget.
            using var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write);
            var buffer = new byte[CopyBufferSize];
            int read;
            while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                extractedBytes += read;
                // The check happens before the write, so the chunk that crosses the cap is never
                // written. With a cap of 100, 90 bytes written and a read of 20, the total is 110
                // and extraction throws; a total of exactly 100 is allowed.
                if (extractedBytes > _maxTotalBytes)
                {
                    // The stream is closed first so its open handle cannot block the delete.
                    output.Dispose();
                    TryDelete(targetPath);
                    throw new ZipExtractionException(
                        $"expanded size exceeds the cap of {_maxTotalBytes} bytes (zip-bomb guard)");
                }

                output.Write(buffer, 0, read);
            }
        }
    }

    private static void RejectSpecialFile(ZipArchiveEntry entry)
    {
        var attributes = entry.ExternalAttributes;

        // The top 16 bits of ExternalAttributes hold the Unix mode; only its file-type bits are
        // compared.
        if (((attributes >> 16) & UnixTypeMask) == UnixSymlink)
        {
            throw new ZipExtractionException("entry '" + entry.FullName + "' is a symlink — rejected");
        }

        if ((attributes & DosReparsePoint) != 0)
        {
            throw new ZipExtractionException("entry '" + entry.FullName + "' is a reparse point — rejected");
        }
    }

    private static string ResolveTargetPath(string entryName, string destRoot, string destPrefix)
    {
        if (string.IsNullOrEmpty(entryName) || entryName.Contains('\0'))
        {
            throw new ZipExtractionException("entry name '" + entryName + "' is invalid");
        }

        // Both slash kinds are split on, so a backslash counts as a separator on every platform.
        var segments = entryName.Split('/', '\\');
        var kept = new List<string>(segments.Length);
        foreach (var segment in segments)
        {
            // An empty segment is rejected only before any segment has been kept. In "dir/" and
            // "a//b" it is just skipped, while "/etc/x" is refused.
            if (segment.Length == 0)
            {
                // A leading slash (or doubled separator) is an absolute root —
                // Path.Combine would silently drop destRoot, so reject outright.
                if (kept.Count == 0)
                {
                    throw new ZipExtractionException(
                        "entry '" + entryName + "' is an absolute/rooted path — rejected");
                }
            }
            else if (segment == ".")
            {
                continue;
            }
            else if (segment == "..")
            {
                throw new ZipExtractionException(
                    "entry '" + entryName + "' contains a '..' traversal segment — rejected");
            }
            else if (segment.EndsWith(':'))
            {
                throw new ZipExtractionException("entry '" + entryName + "' is drive-relative — rejected");
            }
            else
            {
                kept.Add(segment);
            }
        }

        // For example, "." alone reaches this point with nothing kept.
        if (kept.Count == 0)
        {
            throw new ZipExtractionException("entry '" + entryName + "' resolves to an empty path — rejected");
        }

        // Resolving the full path and rechecking the prefix is a second check after the segment
        // filtering above.
        var target = Path.GetFullPath(Path.Combine(destRoot, Path.Combine(kept.ToArray())));
        if (!target.Equals(destRoot, StringComparison.Ordinal)
            && !target.StartsWith(destPrefix, StringComparison.Ordinal))
        {
            throw new ZipExtractionException(
                "entry '" + entryName + "' escapes the destination — rejected");
        }

        return target;
    }

    private static void TryDelete(string path)
    {
        // Any failure is ignored so that the ZipExtractionException thrown by the caller is not
        // replaced.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup of a partially written file.
        }
    }
}
