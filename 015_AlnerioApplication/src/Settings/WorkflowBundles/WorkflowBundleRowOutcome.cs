using System.Text.Json.Serialization;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// What the install would do for one packaged row, decided against the target workspace at
/// preview time. Adoption-first reuse rules silently link a same-named target-created owner
/// across tenants when the packaged owner is missing, which is the documented behaviour for
/// inactive-only-match / name collision; the outcome makes that auto-reuse visible so the
/// operator can see that a new package is not being created in that case.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<WorkflowBundleRowOutcome>))]
public enum WorkflowBundleRowOutcome
{
    /// <summary>No active match for the requested scope/key; install would create a new row.</summary>
    WillCreate = 0,

    /// <summary>An active match exists for the requested scope/key; install would leave it untouched.</summary>
    Exists = 1,

    /// <summary>
    /// No active match in the packaged owner's tenant (missing, soft-deleted, or duplicate);
    /// install would link a new row to a same-scope active owner by adoption rules across
    /// tenants. The same-scope candidate is reported in <c>ExistingRowId</c> and
    /// <c>ExistingRowName</c> so the operator sees exactly which target row would absorb the change.
    /// </summary>
    ReusesOwnerRow = 2,

    /// <summary>A row matches the requested scope/key but is in the recycle bin (inactive); install would restore it.</summary>
    ExistsInactive = 3,
}
