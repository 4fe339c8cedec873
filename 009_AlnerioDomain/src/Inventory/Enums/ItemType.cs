namespace Alnerio.Domain.Inventory.Enums;

public enum ItemType
{
    /// <summary>
    /// Stocked goods - balance tracked, subject to tracking mode.
    /// </summary>
    Stocked = 0,

    /// <summary>
    /// Non-stocked goods - no balance, no tracking.
    /// </summary>
    NonStocked = 1,

    /// <summary>
    /// Service item - no balance, no tracking. Not physical goods.
    /// </summary>
    Service = 2,
}
