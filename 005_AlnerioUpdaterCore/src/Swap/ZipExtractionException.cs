namespace Alnerio.Updater.Core.Swap;

/// <summary>A ZIP entry was rejected by the hardened extractor (traversal, reparse, or bomb guard).</summary>
public sealed class ZipExtractionException : Exception
{
    /// <summary>
    /// The message names the rejected entry and the rule it broke.
    /// </summary>
    public ZipExtractionException(string message)
        : base(message)
    {
    }
}
