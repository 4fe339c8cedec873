namespace Alnerio.Printing.Transport;

/// <summary>Rules about the names printers are addressed by (Windows queue names).</summary>
public static class PrintQueueNames
{
    /// <summary>
    /// True for a queue shared from another computer (<c>\\computer\printer</c>, also written with
    /// forward slashes); such targets are refused, a printer is printed to on its own computer.
    /// </summary>
    public static bool IsNetworkPath(string? name)
    {
        var trimmed = name?.Trim();
        return !string.IsNullOrEmpty(trimmed)
               && (trimmed.StartsWith(@"\\", StringComparison.Ordinal) || trimmed.StartsWith("//", StringComparison.Ordinal));
    }
}
