namespace Alnerio.Update.Client;

/// <summary>
/// Bindable options for the <c>Update</c> configuration section. Declared here as the base of
/// the client updater: the configured keys are simply ignored by the trust pipeline
/// until the opportunistic installer starts consuming them.
/// </summary>
public sealed class UpdateOptions
{
    /// <summary>
    /// Must match the configuration section name the options are bound from.
    /// </summary>
    public const string SectionName = "Update";

    /// <summary>
    /// Master switch for both the check-in piggyback and the out-of-band probe.
    /// Default off: a deployment with no update channel stays inert.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The release-manifest URL (ADR-053 §2) — distributed to master, and through master to the
    /// installations, over the same outbound mechanism as the mgroup list. Empty
    /// until that distribution carries it; together with a true <see cref="Enabled"/> this is the
    /// single activity switch the worker checks (<see cref="IsActive"/>) — there is no second knob.
    /// </summary>
    public string ManifestUrl { get; set; } = string.Empty;

    /// <summary>
    /// The single activity switch the out-of-band worker consults: the feature is switched on
    /// (<see cref="Enabled"/>, default off) <b>and</b> a manifest URL is configured. Either
    /// missing keeps the worker fully inert.
    /// </summary>
    public bool IsActive => Enabled && !string.IsNullOrWhiteSpace(ManifestUrl);

    /// <summary>Polling cadence; clamped to a minimum of one minute by <see cref="PollInterval"/>.</summary>
    public int CheckIntervalMinutes { get; set; } = 30;

    /// <summary>Maintenance-window hour for the opportunistic installer.</summary>
    public int MaintenanceWindowHour { get; set; } = 3;

    /// <summary>
    /// Math.Max keeps a zero or negative CheckIntervalMinutes from producing a zero or negative
    /// delay; for example -5 becomes one minute, while 30 stays 30 minutes.
    /// </summary>
    public TimeSpan PollInterval => TimeSpan.FromMinutes(Math.Max(1, CheckIntervalMinutes));
}
