namespace Alnerio.Domain.Inventory.Enums;

public enum MovementType
{
    /// <summary>
    /// Persisted numbers; existing values must not change.
    /// </summary>
    Receive = 0,
    Issue = 1,
    Adjust = 2,
    Waste = 3,

    /// <summary>
    /// A recipe deduction caused by a sale. Kept distinct from
    /// <see cref="Issue"/> so a report, or a reversal, can isolate it.
    /// </summary>
    SaleDeduction = 4,

    /// <summary>
    /// The compensating entry for a sale that was reversed.
    /// </summary>
    SaleReversal = 5,
}
