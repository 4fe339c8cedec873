using System.Text.Json.Serialization;

namespace Alnerio.Application.Updates;

/// <summary>
/// What the supplier's update flow will let a person do next. The job state machine has four
/// values; this has ten, because feeling stuck and seizing up are different states and one of
/// them has no behind.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UpdateCenterStateDto
{
    /// <summary>No check has ever reached the server from this installation.</summary>
    NeverChecked,

    /// <summary>The last check succeeded and only PreviousVersion ceilings, if any, hold.</summary>
    UpToDate,

    /// <summary>The last check failed and no release or block is held from an earlier one.</summary>
    CannotReach,

    /// <summary>A check is in flight.</summary>
    Checking,

    /// <summary>A release is fetched and the central controls, if any pair, let it be offered.</summary>
    Staged,

    /// <summary>A job is running.</summary>
    Applying,

    /// <summary>The fetched release requires a licence and none is held.</summary>
    LicenceRequired,

    /// <summary>The job machine has reached its retry bound and is stopped for repair.</summary>
    RetryExhausted,

    /// <summary>Nothing is running the job machine.</summary>
    ExecutorUnavailable,

    /// <summary>The operator has switched the update flow off: no check reaches the server.</summary>
    Disabled,
}
