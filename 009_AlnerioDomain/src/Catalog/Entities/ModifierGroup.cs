/*
 * A modifier group that owns its Modifier children in a private list and gives callers only a
 * read-only view, so additions and removals go through AddModifier and RemoveModifier. The group
 * carries selection settings (required, multiple, minimum and maximum counts), but none of its
 * methods checks them against each other or against the modifiers it holds.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Domain.Catalog.Entities;

public class ModifierGroup : Entity
{
    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;
    public bool IsRequired { get; private set; }
    public bool AllowMultiple { get; private set; }
    public int MinSelections { get; private set; }
    public int MaxSelections { get; private set; }
    public int SortOrder { get; private set; }

    // Internal collection accessed by EF Core via backing field.
    private readonly List<Modifier> _modifiers = [];

    // Expose as read-only to external callers.
    public IReadOnlyList<Modifier> Modifiers => _modifiers.AsReadOnly();

    // Factory-controlled construction (aggregate child).
    internal ModifierGroup(
        Guid id,
        string nameAr,
        string nameEn,
        bool isRequired,
        bool allowMultiple,
        int minSelections,
        int maxSelections,
        int sortOrder)
        : base(id)
    {
        NameAr = nameAr;
        NameEn = nameEn;
        IsRequired = isRequired;
        AllowMultiple = allowMultiple;
        MinSelections = minSelections;
        MaxSelections = maxSelections;
        SortOrder = sortOrder;
    }

    private ModifierGroup() { } // EF Core

    /// <summary>
    /// Creates the child with a fresh Guid and returns it so the caller can read that Id. Duplicate
    /// names or sort orders are not rejected.
    /// </summary>
    public Modifier AddModifier(string nameAr, string nameEn, decimal priceAdjustment, int sortOrder)
    {
        var modifier = new Modifier(
            Guid.NewGuid(),
            nameAr,
            nameEn,
            priceAdjustment,
            sortOrder);

        _modifiers.Add(modifier);
        return modifier;
    }

    public void RemoveModifier(Guid modifierId)
    {
        // Matches by Id only, so an id that is not in this group leaves the list unchanged and
        // raises nothing.
        var modifier = _modifiers.FirstOrDefault(m => m.Id == modifierId);
        if (modifier is not null)
        {
            _modifiers.Remove(modifier);
        }
    }

    /// <summary>
    /// Replaces every setting at once without comparing MinSelections with MaxSelections or with
    /// the modifier count. The modifier list itself is left as it is.
    /// </summary>
    public void Update(
        string nameAr,
        string nameEn,
        bool isRequired,
        bool allowMultiple,
        int minSelections,
        int maxSelections,
        int sortOrder)
    {
        NameAr = nameAr;
        NameEn = nameEn;
        IsRequired = isRequired;
        AllowMultiple = allowMultiple;
        MinSelections = minSelections;
        MaxSelections = maxSelections;
        SortOrder = sortOrder;
    }
}
