/*
 * A tenant-scoped name and value pair on one ticket. The ticket and name are fixed by the
 * constructor, and the internal setter lets code in this assembly overwrite the value.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.POS.Entities;

public class TicketTag : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid TicketId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string Value { get; internal set; } = string.Empty;

    // Needed by EF Core
    private TicketTag() { }

    internal TicketTag(Guid tenantId, Guid ticketId, string name, string value)
    {
        TenantId = tenantId;
        TicketId = ticketId;
        Name = name;
        Value = value;
    }
}
