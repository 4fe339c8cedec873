/*
 * Describes one user-defined field on an entity type: its Arabic and English names, data type,
 * required flag, optional default, sort position and, for dropdown fields, the list of choices.
 * Domain code builds it through the internal constructor, and EF Core uses the private one. Update
 * can then change everything except the field type. Both the constructor and Update require a
 * dropdown field to carry at least one option.
 */
namespace Alnerio.Domain.Entities.Entities;

using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Enums;

/// <summary>
/// A user-defined data field attached to an EntityType (child entity).
/// </summary>
public class CustomFieldDefinition : Entity
{
    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;
    public CustomFieldType FieldType { get; private set; }
    public bool IsRequired { get; private set; }
    public string? DefaultValue { get; private set; }
    /// <summary>
    /// Never null after construction or Update, because a null argument becomes an empty list.
    /// </summary>
    public List<string> DropdownOptions { get; private set; } = new();
    public int SortOrder { get; private set; }

    internal CustomFieldDefinition(
        Guid id,
        string nameAr,
        string nameEn,
        CustomFieldType fieldType,
        bool isRequired,
        string? defaultValue,
        List<string>? dropdownOptions,
        int sortOrder)
        : base(id)
    {
        NameAr = nameAr;
        NameEn = nameEn;
        FieldType = fieldType;
        IsRequired = isRequired;
        DefaultValue = defaultValue;
        DropdownOptions = dropdownOptions ?? new List<string>();
        SortOrder = sortOrder;

        // Runs after assignment, so it checks the normalised list: a Dropdown field given null
        // options throws here.
        if (fieldType == CustomFieldType.Dropdown && DropdownOptions.Count == 0)
            throw new DomainException("DROPDOWN_OPTIONS_REQUIRED", "Dropdown fields must have at least one option.");
    }

    private CustomFieldDefinition() { } // EF Core

    /// <summary>
    /// FieldType is not a parameter, so a field cannot become or stop being a dropdown after it is
    /// created.
    /// </summary>
    public void Update(string nameAr, string nameEn, bool isRequired, string? defaultValue, List<string>? dropdownOptions, int sortOrder)
    {
        NameAr = nameAr;
        NameEn = nameEn;
        IsRequired = isRequired;
        DefaultValue = defaultValue;
        SortOrder = sortOrder;

        // For non-dropdown fields the dropdownOptions argument is ignored and the stored options
        // stay as they were.
        if (FieldType == CustomFieldType.Dropdown)
        {
            DropdownOptions = dropdownOptions ?? new List<string>();
            if (DropdownOptions.Count == 0)
                throw new DomainException("DROPDOWN_OPTIONS_REQUIRED", "Dropdown fields must have at least one option.");
        }
    }
}
