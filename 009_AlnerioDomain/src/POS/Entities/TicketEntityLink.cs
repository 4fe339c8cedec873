/*
 * A tenant-scoped record that ties one ticket to another entity by id, keeping copies of that
 * entity's type name and display name. TicketId and EntityTypeName are fixed once the constructor
 * sets them, while EntityId, EntityTypeId and EntityName have internal setters and can be
 * rewritten.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.POS.Entities;

public class TicketEntityLink : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid TicketId { get; private set; }
    public Guid EntityId { get; internal set; }
    // Optional. Null when the link was added without knowing the entity's type.
    public Guid? EntityTypeId { get; internal set; }
    public string EntityTypeName { get; private set; } = string.Empty;
    public string EntityName { get; internal set; } = string.Empty;

    // Needed by EF Core
    private TicketEntityLink() { }

    /// <summary>
    /// Callers that do not know the entity's type can leave entityTypeId out, and the link stores
    /// null.
    /// </summary>
    internal TicketEntityLink(Guid tenantId, Guid ticketId, Guid entityId, string entityTypeName, string entityName, Guid? entityTypeId = null)
    {
        TenantId = tenantId;
        TicketId = ticketId;
        EntityId = entityId;
        EntityTypeName = entityTypeName;
        EntityName = entityName;
        EntityTypeId = entityTypeId;
    }
}
