namespace Alnerio.Updater.Core.Swap;

/// <summary>
/// Filesystem-only mirror: forward-only copy of every file in <c>source</c>
/// into <c>dest</c>, then delete regular files under <c>dest</c> with no
/// same-named counterpart in <c>source</c>; directories left empty
/// afterward are removed deepest-first. Protected paths are neither copied,
/// overwritten, nor deleted.
/// </summary>
public sealed class ExactTreeSync
{
    private readonly HashSet<string> _protectedKeys;
    private readonly List<string[]> _protectedPatterns = new();

    /// <summary>
    /// Initializes an exact-tree sync mirror.
    /// </summary>
    /// <param name="protectedRelativePaths">
    /// Forward-slash paths (relative to the two trees being compared) to
    /// guard on BOTH sides of the mirror: protected destination files are
    /// never deleted or overwritten, and protected source files are never
    /// copied. A protected entry matches exactly and, as a directory prefix,
    /// everything beneath it. Empty/whitespace entries are ignored. Entries
    /// containing <c>*</c> or <c>?</c> are wildcard patterns, matched segment
    /// by segment against the leading segments of a path, so a matching
    /// pattern also covers everything beneath. Paths and entries are
    /// normalized to lower case, so matching ignores case.
    /// </param>
    public ExactTreeSync(IEnumerable<string>? protectedRelativePaths = null)
    {
        // Ordinal comparison is enough because every key is lowered by NormalizeKey before it is
        // added or looked up.
        _protectedKeys = new HashSet<string>(StringComparer.Ordinal);
        if (protectedRelativePaths is not null)
        {
            foreach (var raw in protectedRelativePaths)
            {
                var normalized = NormalizeKey(raw);
                if (normalized.Length == 0)
                {
                    continue;
                }

                // Any entry holding a wildcard goes to the segment matcher; every other entry is
                // an exact key or directory prefix.
                if (normalized.IndexOfAny(['*', '?']) >= 0)
                {
                    _protectedPatterns.Add(normalized.Split('/'));
                }
                else
                {
                    _protectedKeys.Add(normalized);
                }
            }
        }
    }

    /// <summary>
    /// True when <paramref name="relativePath"/> is a protected path or lies
    /// beneath one.
    /// </summary>
    public bool IsProtected(string relativePath)
    {
        var key = NormalizeKey(relativePath);
        if (key.Length == 0)
        {
            return false;
        }

        foreach (var protectedKey in _protectedKeys)
        {
            // The trailing slash keeps "data" from covering "database": only "data" itself and
            // "data/..." match.
            if (key.Equals(protectedKey, StringComparison.Ordinal)
                || key.StartsWith(protectedKey + "/", StringComparison.Ordinal))
            {
                return true;
            }
        }

        if (_protectedPatterns.Count > 0)
        {
            var segments = key.Split('/');
            foreach (var pattern in _protectedPatterns)
            {
                if (MatchesPattern(pattern, segments))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Matches one wildcard pattern against a candidate's path segments:
    /// every pattern segment must match the corresponding leading segment,
    /// and candidates deeper than the pattern are protected too — so one
    /// pattern governs a directory's whole subtree however it is reached.
    /// </summary>
    private static bool MatchesPattern(string[] pattern, string[] segments)
    {
        if (segments.Length < pattern.Length)
        {
            return false;
        }

        for (var index = 0; index < pattern.Length; index++)
        {
            // Case is ignored here only because both sides are already lowered, so the match runs
            // case-sensitively on lowered text.
            if (!System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(
                    pattern[index].AsSpan(),
                    segments[index].AsSpan(),
                    ignoreCase: false))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Mirrors <paramref name="sourceDir"/> into <paramref name="destDir"/>.</summary>
    public void Sync(string sourceDir, string destDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDir);
        ArgumentException.ThrowIfNullOrWhiteSpace(destDir);

        Directory.CreateDirectory(destDir);

        // Phase 1 — forward copy: protected files are never copied out of
        // the source.
        var sourceFiles = Directory.Exists(sourceDir)
            ? Directory
                .EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(sourceDir, file))
                .ToList()
            : new List<string>();
        // Keys are normalized so phase 2 compares paths the same way on both sides; "Bin\\A.dll"
        // and "bin/a.dll" name one file.
        var sourceKeys = sourceFiles
            .Select(NormalizeKey)
            .ToHashSet(StringComparer.Ordinal);

        foreach (var relativePath in sourceFiles)
        {
            // A protected source file is skipped even when the destination lacks it, so protection
            // means never touching that path at all.
            if (IsProtected(relativePath))
            {
                continue;
            }

            var sourcePath = Path.Combine(sourceDir, relativePath);
            var destinationPath = Path.Combine(destDir, relativePath);
            var parent = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // Overwrite is needed because the destination usually already holds an older copy of
            // the same file.
            File.Copy(sourcePath, destinationPath, overwrite: true);
        }

        // Phase 2 — reverse sync: drop stale destination files, sparing
        // protected ones.
        foreach (var relativePath in Directory
                     .EnumerateFiles(destDir, "*", SearchOption.AllDirectories)
                     .Select(p => Path.GetRelativePath(destDir, p))
                     .ToList())
        {
            // Deletion runs only after every copy, so a failed copy leaves stale files in place
            // instead of a half-emptied tree.
            if (sourceKeys.Contains(NormalizeKey(relativePath)) || IsProtected(relativePath))
            {
                continue;
            }

            File.Delete(Path.Combine(destDir, relativePath));
        }

        // Pruning runs last so directories emptied by phase 2 are removed too.
        PruneEmptyDirs(destDir, destDir);
    }

    private void PruneEmptyDirs(string root, string current)
    {
        // Children are pruned before their parent, so a chain of empty directories collapses in
        // one pass.
        foreach (var child in Directory.GetDirectories(current))
        {
            PruneEmptyDirs(root, child);
        }

        // The root itself is never removed, even when it ends up empty.
        if (string.Equals(current, root, StringComparison.Ordinal))
        {
            return;
        }

        // A directory that is itself protected keeps its own directory node.
        var relative = NormalizeKey(Path.GetRelativePath(root, current));
        if (relative.Length == 0 || IsProtected(relative))
        {
            return;
        }

        if (!Directory.EnumerateFileSystemEntries(current).Any())
        {
            try
            {
                Directory.Delete(current);
            }
            catch
            {
                // A concurrent writer can repopulate the folder; an
                // undeletable empty directory is harmless.
            }
        }
    }

    private static string NormalizeKey(string relativePath)
    {
        // An empty or whitespace path yields an empty key, which IsProtected treats as
        // unprotected.
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return string.Empty;
        }

        var segments = relativePath
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        var kept = new List<string>(segments.Length);
        foreach (var segment in segments)
        {
            // "." segments are dropped so "./a/b" and "a/b" produce the same key; ".." is kept as
            // it stands.
            if (segment != ".")
            {
                kept.Add(segment);
            }
        }

        return string.Join('/', kept).ToLowerInvariant();
    }
}
