/*
 * Describes one unit by name within a named group, with a conversion factor and a flag marking the
 * base unit. Create fills every field except TenantId, which stays empty until the caller sets it.
 */
namespace Alnerio.Domain.Inventory.Entities;

public class UnitOfMeasurement : Common.Interfaces.ITenantScoped
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string NameAr { get; set; } = string.Empty;
    public decimal ConversionFactor { get; set; } = 1;
    public bool IsBaseUnit { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// No argument is validated, and when no id is passed the unit gets a fresh Guid.
    /// </summary>
    public static UnitOfMeasurement Create(string groupName, string name, string nameAr,
        decimal conversionFactor = 1, bool isBaseUnit = false, Guid? id = null)
    {
        return new UnitOfMeasurement
        {
            Id = id ?? Guid.NewGuid(),
            GroupName = groupName,
            Name = name,
            NameAr = nameAr,
            ConversionFactor = conversionFactor,
            IsBaseUnit = isBaseUnit,
            CreatedAt = DateTime.UtcNow
        };
    }
}
