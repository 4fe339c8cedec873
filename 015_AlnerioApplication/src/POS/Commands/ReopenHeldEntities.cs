namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Whose entities the reinstating device takes with it, as a stable string rather than an enum.
/// </summary>
/// <remarks>
/// The reopen command is served over HTTP, and a value a newer client sends that an older server
/// does not know has to fail as a validation error instead of a deserialization one. An enum makes
/// that error surface name a type in the response body, which this application's public errors
/// never do. Every other caller, including the overdue-recall job, names Share and keeps it.
/// </remarks>
public static class ReopenHeldEntities
{
    /// <summary>Reapply the recall: reinstate the device's entities with the reopened bill.</summary>
    public const string Share = "share";

    /// <summary>
    /// A deliberate refusal to reinstate the entities, which the server could not record before.
    /// </summary>
    /// <remarks>
    /// For a device that crossed the application before its snapshot's reinstate instruction was
    /// loaded, so it holds the entities and cannot be told to take them. An answer missing from a
    /// caller that predates the choice, rather than one given, would equal an explicit Without and
    /// free a receding table without the restaurant having decided it.
    /// </remarks>
    public const string Without = "without";
}
