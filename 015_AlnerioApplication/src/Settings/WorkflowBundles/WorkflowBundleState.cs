using System.Text.Json.Serialization;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// The install state of a workflow bundle, structurally detected rather than persisted. Driven
/// off which applied-stamp the bundle has on its package: <c>Applied</c> means a supported
/// applied stamp record matches the package's groups and its file fingerprints;
/// <c>Partial</c> means a record exists but
/// the package drifted in ways the install couldn't reproduce (file-hash divergence, group-shape
/// divergence). <c>NotApplied</c> means no applied-stamp record on this install.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<WorkflowBundleState>))]
public enum WorkflowBundleState
{
    /// <summary>
    /// Serialised by name. The state is worked out on each read, never stored, so Partial can
    /// return to Applied once the drift is gone.
    /// </summary>
    NotApplied = 0,
    Partial = 1,
    Applied = 2,
}
