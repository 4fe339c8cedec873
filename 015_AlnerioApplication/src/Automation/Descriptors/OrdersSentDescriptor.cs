/*
 * Describes the OrdersSent event, labelled as firing once per send to the kitchen. It marks the
 * event as before-save and as supplying a line set. It also lists the four ticket states it
 * applies to and the fields a rule can test.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class OrdersSentDescriptor : IEventTypeDescriptor
{
    public string EventType => "OrdersSent";
    public bool BeforeSave => true;
    public string DisplayNameAr => "إرسال الطلب إلى المطبخ (مرة لكل إرسال)";
    public string DisplayNameEn => "Order sent to the kitchen (once per send)";
    /// <summary>
    /// Only these four states are listed; a ticket in any other state is not covered by this
    /// descriptor.
    /// </summary>
    public IReadOnlyCollection<string> TicketStates { get; } = ["New", "Open", "Locked", "Paid"];
    public bool SuppliesLineSet => true;
    /// <summary>
    /// The two booleans on each field are positional. Only ticket.typeId sets the first one, and
    /// only the two ticket-level id lists, categories and products, set the second. The order.*
    /// fields describe the sent lines, not the whole ticket.
    /// </summary>
    public IReadOnlyList<EventFieldDescriptor> Fields { get; } = new List<EventFieldDescriptor>
    {
        new("ticket.id", "الفاتورة (رقم داخلي)", "Ticket ID", EventFieldType.Id, false, false),
        new("ticket.typeId", "نوع الفاتورة", "Ticket Type", EventFieldType.Id, true, false),
        new("ticket.departmentId", "القسم", "Department", EventFieldType.Id, false, false),
        new("ticket.ticketTypeId", "نوع الفاتورة", "Ticket Type", EventFieldType.Id, false, false),
        new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories", EventFieldType.IdList, false, true),
        new("ticket.productIds", "منتجات الفاتورة", "Ticket Products", EventFieldType.IdList, false, true),
        new("terminal.id", "جهاز الكاشير", "Terminal", EventFieldType.Id, false, false),
        new("order.sentLineIds", "سطور الإرسال", "Sent Lines", EventFieldType.IdList, false, false),
        new("order.lineCount", "عدد السطور المرسلة", "Sent Line Count", EventFieldType.Number, false, false)
    };
}
