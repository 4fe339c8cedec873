namespace Alnerio.Updater.Core.Journal;

/// <summary>
/// A journal line failed to parse as a record.
/// </summary>
public sealed class JournalCorruptException : Exception
{
    /// <summary>
    /// Thrown for a line that does not parse as a record.
    /// </summary>
    public JournalCorruptException(string message)
        : base(message)
    {
    }
}
