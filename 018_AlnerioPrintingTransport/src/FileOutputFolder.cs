namespace Alnerio.Printing.Transport;

/// <summary>The File-mode target: the name of one folder under the output root, never a path.</summary>
public static class FileOutputFolder
{
    public const int MaxLength = 64;

    /// <summary>
    /// Letters, digits, spaces and <c>- _ . ( )</c>, at most 64 characters, not only dots or
    /// spaces, and not starting or ending with a space.
    /// </summary>
    public static bool IsValidTarget(string? target)
    {
        if (string.IsNullOrEmpty(target) || target.Length > MaxLength) return false;
        if (target.Trim() != target || target.Trim('.').Length == 0) return false;
        foreach (var c in target)
        {
            if (char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.' or '(' or ')') continue;
            return false;
        }
        return true;
    }
}
