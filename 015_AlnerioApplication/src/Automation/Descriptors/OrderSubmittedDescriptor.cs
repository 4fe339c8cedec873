/*
 * Describes the order-submitted event to the rule engine with a fixed key, bilingual display
 * names, four ticket state names and ten fields. The first five fields describe the ticket,
 * including two Guid lists of its categories and products. The last five describe the one order
 * line being sent.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public class OrderSubmittedDescriptor : IEventTypeDescriptor
{
    public string EventType => "OrderSubmitted";
    public string DisplayNameAr => "إرسال صنف إلى المطبخ (لكل صنف)";
    public string DisplayNameEn => "Item sent to the kitchen (per item)";
    public IReadOnlyCollection<string> TicketStates { get; }
    public IReadOnlyList<EventFieldDescriptor> Fields { get; }

    public OrderSubmittedDescriptor()
    {
        // Fixed at construction and exposed as a read-only collection of four state names.
        TicketStates = ["New", "Open", "Locked", "Paid"];
        // Ticket fields use the ticket. prefix and line fields the orderLine. prefix. Only the two
        // GuidList entries pass the two extra arguments; every other field leaves them at their
        // defaults.
        Fields =
        [
            new EventFieldDescriptor("ticket.id", "الفاتورة (رقم داخلي)", "Ticket ID", EventFieldType.Guid),
            new EventFieldDescriptor("ticket.departmentId", "القسم", "Department", EventFieldType.Guid),
            new EventFieldDescriptor("ticket.ticketTypeId", "نوع الفاتورة", "Ticket Type", EventFieldType.Guid),
            new EventFieldDescriptor("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories", EventFieldType.GuidList, false, true),
            new EventFieldDescriptor("ticket.productIds", "منتجات الفاتورة", "Ticket Products", EventFieldType.GuidList, false, true),

            // These describe the line being sent, which belongs to the ticket the condition tree
            // above names, so they share that tree rather than carrying a second one.
            new EventFieldDescriptor("orderLine.id", "معرّف السطر", "Order Line ID", EventFieldType.Guid),
            new EventFieldDescriptor("orderLine.productId", "معرّف المنتج", "Product ID", EventFieldType.Guid),
            new EventFieldDescriptor("orderLine.productNameAr", "اسم المنتج", "Product Name", EventFieldType.Text),
            new EventFieldDescriptor("orderLine.quantity", "الكمية", "Quantity", EventFieldType.Numeric),
            new EventFieldDescriptor("orderLine.state", "حالة السطر", "Line State", EventFieldType.Text),
        ];
    }
}
