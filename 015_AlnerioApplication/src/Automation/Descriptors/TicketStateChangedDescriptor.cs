/*
 * Describes the "TicketStateChanged" event to the rule engine: a fixed event key, Arabic and
 * English display names, and the fields a rule can read from the event. The constructor builds
 * that field list, and each entry pairs a dotted key with an Arabic label, an English label and an
 * EventFieldType.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public partial class TicketStateChangedDescriptor : IEventTypeDescriptor
{
    /// <summary>
    /// This key differs from "TicketStatusChanged" by one word, so the two descriptors stand for
    /// separate event types that a rule must pick between by this exact string.
    /// </summary>
    public string EventType => "TicketStateChanged";
    public string DisplayNameAr => "تغيير حالة الفاتورة";
    public string DisplayNameEn => "Ticket State Changed";

    public TicketStateChangedDescriptor()
    {
        // "ticket.state" and "ticket.previousState" are both strings, so a rule can test the old
        // and new state of a single change. Only the two IdList entries set IsDerived: true.
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id", "الفاتورة (رقم داخلي)", "Ticket ID",
                EventFieldType.Number),
            new("ticket.state", "الحالة الجديدة", "New State",
                EventFieldType.String),
            new("ticket.previousState", "الحالة السابقة", "Previous State",
                EventFieldType.String),
            new("ticket.grandTotal", "الإجمالي الكلي", "Grand Total",
                EventFieldType.Decimal),
            new("ticket.totalPaid", "إجمالي المدفوع", "Total Paid",
                EventFieldType.Decimal),
            new("ticket.currency", "العملة", "Currency",
                EventFieldType.String),
            new("terminal.id", "جهاز الكاشير", "Terminal",
                EventFieldType.Number),
            new("ticket.departmentId", "القسم", "Department",
                EventFieldType.Number),
            new("ticket.ticketTypeId", "نوع الفاتورة", "Ticket Type",
                EventFieldType.Number),
            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories",
                EventFieldType.IdList, IsDerived: true),
            new("ticket.productIds", "منتجات الفاتورة", "Ticket Products",
                EventFieldType.IdList, IsDerived: true),
            new("ticket.hasEntityLinks", "مرتبطة بطاولة أو عنصر ربط", "Has Linked Entity",
                EventFieldType.Boolean),
            new("ticket.closeWasHeld", "كان الإغلاق معلّقًا على الحالة",
                "Close was waiting for a status", EventFieldType.Boolean),
        };
    }
}
