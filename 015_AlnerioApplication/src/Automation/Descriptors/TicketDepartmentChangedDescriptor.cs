using System.Collections.Generic;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>
/// Vocabulary for TicketDepartmentChanged — a ticket moved from one department/section
/// to another. Carries old + new so automation can react to the move.
/// </summary>
public partial class TicketDepartmentChangedDescriptor : IEventTypeDescriptor
{
    /// <summary>
    /// Key rules subscribe with; keep it stable once rules exist.
    /// </summary>
    public string EventType => "TicketDepartmentChanged";
    public string DisplayNameAr => "نقل الفاتورة لقسم";
    public string DisplayNameEn => "Ticket Moved to Department";

    public TicketDepartmentChangedDescriptor()
    {
        // The new department uses the shared ticket.departmentId key rather than a newDepartmentId
        // key, so department conditions from other ticket events also match here after the move.
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id",          "الفاتورة (رقم داخلي)", "Ticket ID", EventFieldType.Number),
            new("ticket.oldDepartmentId", "القسم السابق", "Previous Department ID", EventFieldType.Number),
            new("ticket.departmentId",   "القسم الجديد",    "New Department ID",   EventFieldType.Number),
            new("ticket.ticketTypeId","نوع الفاتورة", "Ticket Type", EventFieldType.Number),
            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories", EventFieldType.StringList, false, true),
            new("ticket.productIds",  "منتجات الفاتورة", "Ticket Products", EventFieldType.StringList, false, true),
            // the order kind rides with the department
            new("ticket.oldTypeId", "النوع السابق", "Previous Type ID", EventFieldType.Number),
            new("ticket.newTypeId", "النوع الجديد", "New Type ID", EventFieldType.Number),
        };
    }
}
