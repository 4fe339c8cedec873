/*
 * Describes the "TicketStatusChanged" event to the rule engine. It covers a ticket's custom
 * status, while the payment state appears only as the "ticket.state" field. The constructor builds
 * a list of ticket, terminal and status fields, each with Arabic and English labels and an
 * EventFieldType.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public partial class TicketStatusChangedDescriptor : IEventTypeDescriptor
{
    public string EventType => "TicketStatusChanged";
    public string DisplayNameAr => "تغيير الحالة المخصصة للفاتورة";
    public string DisplayNameEn => "Ticket Status Changed";

    /// <summary>
    /// "status.source" is the only field in this list given Options, a fixed set of five strings:
    /// "User", "Rule", "Kitchen", "Initial" and "System".
    /// </summary>
    public TicketStatusChangedDescriptor()
    {
        // "ticket.typeId" is flagged IsLegacy and has the same Arabic and English labels as
        // "ticket.ticketTypeId". Both keys stay in the list, so two entries carry the English
        // label "Ticket Type".
        Fields = new List<EventFieldDescriptor>
        {
            new("ticket.id", "الفاتورة (رقم داخلي)", "Ticket ID",
                EventFieldType.Number),
            new("ticket.state", "حالة الدفع", "Payment State",
                EventFieldType.String),
            new("ticket.typeId", "نوع الفاتورة", "Ticket Type",
                EventFieldType.Number, IsLegacy: true),
            new("ticket.departmentId", "القسم", "Department",
                EventFieldType.Number),
            new("ticket.ticketTypeId", "نوع الفاتورة", "Ticket Type",
                EventFieldType.Number),
            new("ticket.categoryIds", "تصنيفات الفاتورة", "Ticket Categories",
                EventFieldType.IdList, IsDerived: true),
            new("ticket.productIds", "منتجات الفاتورة", "Ticket Products",
                EventFieldType.IdList, IsDerived: true),
            new("terminal.id", "جهاز الكاشير", "Terminal",
                EventFieldType.Number),
            new("status.groupCode", "مجموعة الحالات", "Status Group",
                EventFieldType.String),
            new("status.code", "الحالة المخصصة الجديدة", "New Status",
                EventFieldType.String),
            new("status.previousCode", "الحالة المخصصة السابقة", "Previous Status",
                EventFieldType.String),
            new("status.isTerminal", "حالة تُنهي الفاتورة", "Ends the ticket",
                EventFieldType.Boolean),
            new("status.source", "من غيّر الحالة", "Changed by",
                EventFieldType.String, Options: new[] { "User", "Rule", "Kitchen", "Initial", "System" }),
        };
    }
}
