/*
 * Describes the "TicketVoided" event to the rule engine. Unlike the state, status and timer
 * descriptors, it also sets TicketStates, holding the single value "Voided". Its fields carry the
 * previous state, the grand total before the void, the void reason and the currency. It also lists
 * department, ticket type and the two derived IdList fields.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public partial class TicketVoidedDescriptor : IEventTypeDescriptor
{
    public string EventType => "TicketVoided";
    public string DisplayNameAr => "إلغاء فاتورة";
    public string DisplayNameEn => "Ticket Voided";

    public TicketVoidedDescriptor()
    {
        TicketStates = new[] { "Voided" };

        // The list has "ticket.previousState" but no "ticket.state". The only state named for this
        // event is the "Voided" entry in TicketStates.
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id", "الفاتورة (رقم داخلي)", "Ticket ID",
                EventFieldType.Number),
            new("ticket.previousState", "الحالة السابقة", "Previous State",
                EventFieldType.String),
            new("ticket.grandTotal", "الإجمالي قبل الإلغاء", "Grand Total Before Void",
                EventFieldType.Decimal),
            new("ticket.voidReason", "سبب الإلغاء", "Void Reason",
                EventFieldType.String),
            new("ticket.currency", "العملة", "Currency",
                EventFieldType.String),
            new("ticket.departmentId", "القسم", "Department",
                EventFieldType.Number),
            new("ticket.ticketTypeId", "نوع الفاتورة", "Ticket Type",
                EventFieldType.Number),
            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories",
                EventFieldType.IdList, IsDerived: true),
            new("ticket.productIds", "منتجات الفاتورة", "Ticket Products",
                EventFieldType.IdList, IsDerived: true),
        };
    }
}
