/*
 * Value types a custom field can hold, from text to email.
 */
namespace Alnerio.Domain.Entities.Enums;

public enum CustomFieldType
{
    Text = 0,
    Number = 1,
    Date = 2,
    Boolean = 3,
    Dropdown = 4,
    Phone = 5,
    Email = 6,
}
