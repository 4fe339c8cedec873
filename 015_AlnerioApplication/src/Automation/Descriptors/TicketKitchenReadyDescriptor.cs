using System.Collections.Generic;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>
/// Vocabulary for TicketKitchenReady — the kitchen finished its work on a ticket.
/// </summary>
public partial class TicketKitchenReadyDescriptor : IEventTypeDescriptor
{
    /// <summary>
    /// Key rules subscribe with; keep it stable once rules exist.
    /// </summary>
    public string EventType => "TicketKitchenReady";
    public string DisplayNameAr => "المطبخ جهّز الطلب";
    public string DisplayNameEn => "Kitchen Order Ready";

    public TicketKitchenReadyDescriptor()
    {
        // Both ticket.typeId and ticket.ticketTypeId are listed with the same label; only typeId
        // is flagged (IsLegacy) as the contextual alias, and rules must pick the key the event data actually carries.
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id",        "الفاتورة (رقم داخلي)",   "Ticket ID",   EventFieldType.Number),
            new("ticket.typeId",    "نوع الفاتورة", "Ticket Type", EventFieldType.Number, IsLegacy: true),
            new("ticket.departmentId","القسم",        "Department", EventFieldType.Number),
            new("ticket.ticketTypeId","نوع الفاتورة", "Ticket Type", EventFieldType.Number),
            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories", EventFieldType.StringList, false, true),
            new("ticket.productIds",  "منتجات الفاتورة", "Ticket Products", EventFieldType.StringList, false, true),
            new("terminal.id",       "جهاز الكاشير",   "Terminal",    EventFieldType.Number),
            // How many kitchen stations finished.
            new("kds.stationCount", "عدد محطات المطبخ",     "Kitchen Stations", EventFieldType.Decimal),
        };
    }
}
