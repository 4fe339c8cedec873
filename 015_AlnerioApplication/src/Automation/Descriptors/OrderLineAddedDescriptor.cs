/*
 * Describes the OrderLineAdded event to the rule engine: its identifier and two display names,
 * plus a constructor that sets the ticket states it applies to and the fields rules may test.
 */
using System.Collections.Generic;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>Vocabulary for OrderLineAdded.</summary>
public partial class OrderLineAddedDescriptor : IEventTypeDescriptor
{
    public string EventType => "OrderLineAdded";
    public string DisplayNameAr => "إضافة صنف";
    public string DisplayNameEn => "Order Line Added";

    public OrderLineAddedDescriptor()
    {
        // A one-element list naming only Open, where the TicketCreated descriptor names New.
        TicketStates = ["Open"];
        // ticket.lineCount is the count after the line is added, typed Decimal like the quantity
        // while the ids are Number; the two list fields take false and true positionally.
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id",    "الفاتورة (رقم داخلي)", "Ticket ID",    EventFieldType.Number),
            new("orderLine.id", "معرّف السطر", "Order Line ID", EventFieldType.Number),
            new("product.id",   "معرّف المنتج", "Product ID",   EventFieldType.Number),
            new("orderLine.quantity","الكمية", "Quantity", EventFieldType.Decimal),
            new("ticket.lineCount","عدد الأصناف بعد الإضافة", "Line Count After Add", EventFieldType.Decimal),
            new("ticket.departmentId","القسم", "Department", EventFieldType.Number),
            new("ticket.ticketTypeId","نوع الفاتورة", "Ticket Type", EventFieldType.Number),
            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories", EventFieldType.StringList, false, true),
            new("ticket.productIds",  "منتجات الفاتورة", "Ticket Products", EventFieldType.StringList, false, true),
        };
    }
}
