/*
 * Describes the TicketEntityLinked event to the rule engine: an identifier, Arabic and English
 * display names, and a constructor listing the fields rules may test. These are the ticket and
 * entity ids, the entity's type name and name, and the ticket's department, type, category and
 * product ids.
 */
using System.Collections.Generic;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>Vocabulary for TicketEntityLinked — an entity (table, asset, etc.) was
/// linked to a ticket.</summary>
public partial class TicketEntityLinkedDescriptor : IEventTypeDescriptor
{
    public string EventType => "TicketEntityLinked";
    public string DisplayNameAr => "ربط طاولة أو عنصر بالفاتورة";
    public string DisplayNameEn => "Entity Linked to Ticket";

    public TicketEntityLinkedDescriptor()
    {
        // Keys and types match TicketEntityUnlinked field for field, so a condition written for
        // one reads the same paths on the other.
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id", "الفاتورة (رقم داخلي)", "Ticket ID",  EventFieldType.Number),
            new("entity.id", "عنصر الربط (رقم داخلي)","Entity ID",  EventFieldType.Number),
            new("entity.typeName", "نوع عنصر الربط", "Entity Type", EventFieldType.Text),
            new("entity.name", "اسم الطاولة أو العنصر", "Entity Name", EventFieldType.Text),
            new("ticket.departmentId","القسم", "Department", EventFieldType.Number),
            new("ticket.ticketTypeId","نوع الفاتورة", "Ticket Type", EventFieldType.Number),
            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories", EventFieldType.StringList, false, true),
            new("ticket.productIds",  "منتجات الفاتورة", "Ticket Products", EventFieldType.StringList, false, true),
        };
    }
}
