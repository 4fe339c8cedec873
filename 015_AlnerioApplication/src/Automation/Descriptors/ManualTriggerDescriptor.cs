/*
 * Describes the ManualTrigger event to the rule engine with a type identifier, Arabic and English
 * display names, and two fields set by the constructor.
 */
using System.Collections.Generic;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>
/// The vocabulary for ManualTrigger — a rule the cashier runs on demand.
/// </summary>
public partial class ManualTriggerDescriptor : IEventTypeDescriptor
{
    public string EventType => "ManualTrigger";
    public string DisplayNameAr => "زر يضغطه الكاشير";
    public string DisplayNameEn => "A button the cashier presses";

    public ManualTriggerDescriptor()
    {
        // Only a text command key and a numeric ticket id; unlike the ticket events it carries no
        // department, type or category fields.
        Fields = new List<EventFieldDescriptor>
        {
            new("command.key", "مفتاح الأمر", "Command Key", EventFieldType.Text),
            new("ticket.id", "الفاتورة (رقم داخلي)", "Ticket ID", EventFieldType.Number),
        };
    }
}
