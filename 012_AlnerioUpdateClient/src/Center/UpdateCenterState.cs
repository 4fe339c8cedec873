namespace Alnerio.Update.Client.Center;

/// <summary>
/// The desktop's coarse, user-safe update state — the closed menu of "status" outcomes from spec
/// §3.1 / §11.3, plus the always-available <see cref="Disabled"/> rung. These are the <i>only</i>
/// strings a host may surface for update status (spec §17): concrete discovered-location URLs,
/// distributor base URLs, diagnostic tokens, local paths, and raw exceptions stay out of it.
/// </summary>
public enum UpdateCenterState
{
    /// <summary>Nothing has been checked yet in this session.</summary>
    NeverChecked,

    /// <summary>The most recent check found no newer version.</summary>
    UpToDate,

    /// <summary>No update source could be reached, or the check failed.</summary>
    CannotReach,

    /// <summary>A check or run is in progress right now.</summary>
    Checking,

    /// <summary>A version is verified and staged, untriggered.</summary>
    Staged,

    /// <summary>A verified maintenance request is pending or a trigger is in progress (spec §11.4).</summary>
    Applying,

    /// <summary>The product's licence does not include updates (spec §11.8).</summary>
    LicenceRequired,

    /// <summary>The persistent retry budget for the available version is exhausted (spec §7.1).</summary>
    RetryExhausted,

    /// <summary>Updates are not active for this installation.</summary>
    Disabled,
}
