namespace Alnerio.Domain.Entities.Entities;

using Alnerio.Domain.Common;

/// <summary>
/// A state that an EntityType can be in. An entity can only ever be placed in one
/// of the states its type declares.
/// </summary>
public class EntityStateDefinition : Entity
{
    public string Name { get; private set; } = string.Empty;
    public string Color { get; private set; } = string.Empty;
    public string Icon { get; private set; } = string.Empty;
    public int SortOrder { get; private set; }

    internal EntityStateDefinition(Guid id, string name, string color, string icon, int sortOrder)
        : base(id)
    {
        // Nothing is validated, so an empty or duplicate name is accepted here. SetState compares
        // against these names through EntityType.AcceptsState.
        Name = name;
        Color = color;
        Icon = icon;
        SortOrder = sortOrder;
    }

    private EntityStateDefinition() { } // EF Core

    public void Update(string name, string color, string icon, int sortOrder)
    {
        Name = name;
        Color = color;
        Icon = icon;
        SortOrder = sortOrder;
    }
}
