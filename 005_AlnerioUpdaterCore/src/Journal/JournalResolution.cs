namespace Alnerio.Updater.Core.Journal;

/// <summary>What the next updater launch must do with an unfinished attempt.</summary>
/// <param name="Action">Resume, roll back, or act per the highest journalled state.</param>
/// <param name="LastRecord">The highest-ordinal record the reader confirmed.</param>
/// <param name="Reason">Operator-readable justification for the action.</param>
public sealed record JournalResolution(
    ResolutionAction Action,
    JournalRecord? LastRecord,
    string? Reason);
