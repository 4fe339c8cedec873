/*
 * Describes the ShiftClosed event to the rule engine: an identifier, Arabic and English display
 * names, and a constructor listing five shift fields rules may test.
 */
using System.Collections.Generic;
using Alnerio.RuleEngine;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

/// <summary>Vocabulary for ShiftClosed.</summary>
public partial class ShiftClosedDescriptor : IEventTypeDescriptor
{
    public string EventType => "ShiftClosed";
    public string DisplayNameAr => "إغلاق وردية";
    public string DisplayNameEn => "Shift Closed";

    public ShiftClosedDescriptor()
    {
        // Expected cash, actual cash and variance are all Decimal; only the shift and drawer till
        // ids are Number, and no ticket fields appear.
        Fields = new List<EventFieldDescriptor>
        {
            new("shift.id",            "معرّف الوردية", "Shift ID",        EventFieldType.Number),
            new("shift.expectedCash",  "النقدية المتوقعة", "Expected Cash", EventFieldType.Decimal),
            new("shift.actualCash",    "النقدية الفعلية", "Actual Cash", EventFieldType.Decimal),
            new("shift.variance",      "الفرق", "Variance", EventFieldType.Decimal),
            new("shift.drawerTerminalId","جهاز الدرج", "Drawer till", EventFieldType.Number),
        };
    }
}
