/*
 * Describes the ShiftOpened event to the rule engine: an identifier, two display names, and a
 * constructor listing the shift id, its Decimal opening balance and the drawer till id.
 */
using System.Collections.Generic;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>Vocabulary for ShiftOpened.</summary>
public partial class ShiftOpenedDescriptor : IEventTypeDescriptor
{
    public string EventType => "ShiftOpened";
    public string DisplayNameAr => "فتح وردية";
    public string DisplayNameEn => "Shift Opened";

    public ShiftOpenedDescriptor()
    {
        // Uses the same shift.id and shift.drawerTerminalId keys as ShiftClosed.
        Fields = new List<EventFieldDescriptor>
        {
            new("shift.id",              "معرّف الوردية", "Shift ID",        EventFieldType.Number),
            new("shift.openingBalance",  "الرصيد الافتتاحي", "Opening Balance", EventFieldType.Decimal),
            new("shift.drawerTerminalId","جهاز الدرج", "Drawer till", EventFieldType.Number),
        };
    }
}
