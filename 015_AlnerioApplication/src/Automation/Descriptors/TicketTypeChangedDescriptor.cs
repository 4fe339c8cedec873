using System.Collections.Generic;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>Vocabulary for TicketTypeChanged — a ticket's type/order kind was set or changed.</summary>
public partial class TicketTypeChangedDescriptor : IEventTypeDescriptor
{
    /// <summary>
    /// Key rules subscribe with; keep it stable once rules exist.
    /// </summary>
    public string EventType => "TicketTypeChanged";
    public string DisplayNameAr => "تغيير نوع الفاتورة";
    public string DisplayNameEn => "Ticket Type Changed";

    public TicketTypeChangedDescriptor()
    {
        // Old and new type come as both id and code; rules address them by key.
        // ticket.ticketTypeId is also listed so shared ticket conditions still apply here.
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id", "الفاتورة (رقم داخلي)", "Ticket ID", EventFieldType.Number),
            new("ticket.oldTypeId", "النوع السابق", "Previous Type ID", EventFieldType.Number),
            new("ticket.oldTypeCode", "رمز النوع السابق", "Previous Type Code", EventFieldType.Text),
            new("ticket.newTypeId", "النوع الجديد", "New Type ID", EventFieldType.Number),
            new("ticket.newTypeCode", "رمز النوع الجديد", "New Type Code", EventFieldType.Text),
            new("ticket.departmentId","القسم", "Department", EventFieldType.Number),
            new("ticket.ticketTypeId","نوع الفاتورة", "Ticket Type", EventFieldType.Number),
            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories", EventFieldType.StringList, false, true),
            new("ticket.productIds",  "منتجات الفاتورة", "Ticket Products", EventFieldType.StringList, false, true),
        };
    }
}
