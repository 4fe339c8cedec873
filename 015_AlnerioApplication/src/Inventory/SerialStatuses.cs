/*
 * The four status strings a tracked serial number can carry.
 */
namespace Alnerio.Application.Inventory;

public static class SerialStatuses
{
    public const string Available = "Available";
    public const string Sold = "Sold";
    public const string Returned = "Returned";
    public const string Damaged = "Damaged";
}
