namespace Alnerio.Domain.POS.Enums;

/// <summary>
/// How a ticket's scheduled time behaves.
/// </summary>
public enum ScheduledAtMode
{
    /// <summary>
    /// The whole concept is off: no value is kept and the UI shows no
    /// date controls.
    /// </summary>
    Hidden = 0,

    /// <summary>
    /// A cashier may set or clear it.
    /// </summary>
    Optional = 1,

    /// <summary>
    /// A value is required.
    /// </summary>
    Required = 2,
}
