/*
 * Describes the TicketEntityUnlinked event to the rule engine: an identifier, Arabic and English
 * display names, and a constructor listing eight fields rules may test about the ticket and the
 * entity removed from it.
 */
using System.Collections.Generic;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>Vocabulary for TicketEntityUnlinked — an entity was removed from a ticket.</summary>
public partial class TicketEntityUnlinkedDescriptor : IEventTypeDescriptor
{
    /// <summary>
    /// Apart from this string and the two display names, the descriptor matches TicketEntityLinked.
    /// </summary>
    public string EventType => "TicketEntityUnlinked";
    public string DisplayNameAr => "فك ربط طاولة أو عنصر من الفاتورة";
    public string DisplayNameEn => "Entity Unlinked from Ticket";

    public TicketEntityUnlinkedDescriptor()
    {
        // entity.typeName and entity.name are free Text with no option list, while the ticket,
        // entity, department and type ids are Number.
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id", "الفاتورة (رقم داخلي)", "Ticket ID", EventFieldType.Number),
            new("entity.id", "عنصر الربط (رقم داخلي)", "Entity ID", EventFieldType.Number),
            new("entity.typeName", "نوع عنصر الربط", "Entity Type", EventFieldType.Text),
            new("entity.name", "اسم الطاولة أو العنصر", "Entity Name", EventFieldType.Text),
            new("ticket.departmentId","القسم", "Department", EventFieldType.Number),
            new("ticket.ticketTypeId","نوع الفاتورة", "Ticket Type", EventFieldType.Number),
            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories", EventFieldType.StringList, false, true),
            new("ticket.productIds",  "منتجات الفاتورة", "Ticket Products", EventFieldType.StringList, false, true),
        };
    }
}
