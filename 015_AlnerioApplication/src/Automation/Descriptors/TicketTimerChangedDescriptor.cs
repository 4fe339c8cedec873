/*
 * Describes the "TicketTimerChanged" event to the rule engine; its display names speak of a timed
 * session. Alongside the ticket and terminal keys, it lists timer fields for the session and
 * single product.id and entity.id numbers. Each field has Arabic and English labels and an
 * EventFieldType.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public partial class TicketTimerChangedDescriptor : IEventTypeDescriptor
{
    public string EventType => "TicketTimerChanged";
    public string DisplayNameAr => "تغير جلسة الوقت";
    public string DisplayNameEn => "Timed Session Changed";

    public TicketTimerChangedDescriptor()
    {
        // "entity.id" is labelled "Station" in English and sits beside the Boolean
        // "timer.hasStation". "timer.billedMinutes" is typed Decimal, not Number, while
        // "timer.action" is a plain String with no Options list.
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id", "الفاتورة (رقم داخلي)", "Ticket ID",
                EventFieldType.Number),
            new("ticket.ticketTypeId", "نوع الفاتورة", "Ticket Type",
                EventFieldType.Number),
            new("ticket.departmentId", "القسم", "Department",
                EventFieldType.Number),
            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories",
                EventFieldType.IdList, IsDerived: true),
            new("ticket.productIds", "منتجات الفاتورة", "Ticket Products",
                EventFieldType.IdList, IsDerived: true),
            new("terminal.id", "جهاز الكاشير", "Terminal",
                EventFieldType.Number),
            new("timer.id", "معرّف الجلسة", "Session ID",
                EventFieldType.Number),
            new("timer.action", "ما حدث للجلسة", "Session Action",
                EventFieldType.String),
            new("timer.hasStation", "للجلسة محطة", "Session Has a Station",
                EventFieldType.Boolean),
            new("timer.billedMinutes", "الدقائق المحتسبة", "Billed Minutes",
                EventFieldType.Decimal),
            new("product.id", "المنتج", "Product",
                EventFieldType.Number),
            new("entity.id", "المحطة", "Station",
                EventFieldType.Number),
        };
    }
}
