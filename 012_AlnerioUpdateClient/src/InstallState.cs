namespace Alnerio.Update.Client;

/// <summary>
/// The single source of truth the updater reads at the start of every tick:
/// the version is what the installed product says it is, and the sequence
/// high-water mark is what the acceptance store recorded. <see cref="CurrentVersion"/>
/// is null until the host supplies a reader; a null version defers integrity.
/// </summary>
public sealed record InstallState(string? CurrentVersion, long HighestAcceptedSequence);
