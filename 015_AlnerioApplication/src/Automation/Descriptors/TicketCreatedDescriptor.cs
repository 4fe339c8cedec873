/*
 * Describes the TicketCreated event to the rule engine: an identifier, Arabic and English display
 * names, and a constructor that names the ticket state it applies to and lists the fields rules
 * may test.
 */
using System.Collections.Generic;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>Vocabulary for TicketCreated.</summary>
public partial class TicketCreatedDescriptor : IEventTypeDescriptor
{
    public string EventType => "TicketCreated";
    public string DisplayNameAr => "إنشاء فاتورة";
    public string DisplayNameEn => "Ticket Created";

    public TicketCreatedDescriptor()
    {
        // A one-element list naming only New, where OrderLineAdded names Open.
        TicketStates = ["New"];
        // ticket.state is plain Text with no option list, and the two StringList fields take false
        // and true positionally like the other ticket events.
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id",       "الفاتورة (رقم داخلي)", "Ticket ID",   EventFieldType.Number),
            new("ticket.state",    "الحالة", "State",       EventFieldType.Text),
            new("ticket.currency", "العملة", "Currency",    EventFieldType.Text),
            new("ticket.departmentId","القسم", "Department ID", EventFieldType.Number),
            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories", EventFieldType.StringList, false, true),
            new("ticket.productIds",  "منتجات الفاتورة", "Ticket Products", EventFieldType.StringList, false, true),
            new("ticket.ticketTypeId","نوع الفاتورة", "Ticket Type ID", EventFieldType.Number),
            // True when this ticket was created by a split.
            new("ticket.isSplit",   "ناتجة عن تقسيم", "Created by a Split", EventFieldType.Bool),
        };
    }
}
