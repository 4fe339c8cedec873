using Alnerio.Update.Client.History;

namespace Alnerio.Update.Client.Center;

/// <summary>
/// Outcome of an explicit "Check for updates" press: a discovery and manifest verification only
/// (spec §11.3). A check downloads no artifact and never acts on a target.
/// </summary>
public sealed record UpdateCheckResult(CheckOutcome Outcome, string? Detail, StagedUpdate? Staged);
