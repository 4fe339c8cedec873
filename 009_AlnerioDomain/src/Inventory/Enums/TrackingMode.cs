/*
 * Inventory tracking granularity: basic, batch, or serial, with fixed numbers.
 */
namespace Alnerio.Domain.Inventory.Enums;

public enum TrackingMode
{
    Basic = 0,
    Batch = 1,
    Serial = 2,
}
