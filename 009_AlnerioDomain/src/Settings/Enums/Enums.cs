namespace Alnerio.Domain.Settings.Enums;

/// <summary>
/// Declares how instances behind a department's panel appear in the POS
/// and which screen opens them.
/// </summary>
public enum DepartmentEntryMode
{
    /// <summary>
    /// The default - a departments listing panel with an in-POS Open/New
    /// dialog.
    /// </summary>
    Pos = 0,

    /// <summary>
    /// A full-screen browse of that type, outside the POS.
    /// </summary>
    EntityScreen = 1,

    /// <summary>
    /// A counterparty listing (customers or suppliers).
    /// </summary>
    Customers = 2,
}

/// <summary>
/// How often a numerator's next number restarts from its start value.
/// </summary>
public enum NumeratorResetPolicy
{
    /// <summary>
    /// Never restarts - runs continuously from the start value.
    /// </summary>
    Never = 0,

    /// <summary>
    /// Restarts from the start value each day.
    /// </summary>
    Daily = 1,
}
