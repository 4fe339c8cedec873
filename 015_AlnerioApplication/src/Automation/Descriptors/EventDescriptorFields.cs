/*
 * The properties here are get-only auto-properties, so the constructors in the other parts of
 * these partial classes are the only places that can assign them; once a descriptor is built, its
 * lists cannot be replaced.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

// The field lists (and ticket states) these descriptors fill in their constructors.

public partial class ManualTriggerDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class OrderLineAddedDescriptor
{
    /// <summary>
    /// Typed as a read-only list, so callers can read fields in order and by index but cannot
    /// change them through this property.
    /// </summary>
    public IReadOnlyList<EventFieldDescriptor> Fields { get; }
    /// <summary>
    /// Only three descriptors here carry ticket states: this one, TicketCreatedDescriptor and
    /// TicketVoidedDescriptor; the collection type gives a count and enumeration but no index.
    /// </summary>
    public IReadOnlyCollection<string> TicketStates { get; }
}
public partial class PaymentAddedDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class ProductAvailabilityChangedDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class ShiftClosedDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class ShiftOpenedDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class TicketCreatedDescriptor
{
    public IReadOnlyList<EventFieldDescriptor> Fields { get; }
    public IReadOnlyCollection<string> TicketStates { get; }
}
public partial class TicketDepartmentChangedDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class TicketEntityLinkedDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class TicketEntityUnlinkedDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class TicketKitchenReadyDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class TicketStateChangedDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class TicketStatusChangedDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class TicketTimerChangedDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class TicketTypeChangedDescriptor { public IReadOnlyList<EventFieldDescriptor> Fields { get; } }
public partial class TicketVoidedDescriptor
{
    /// <summary>
    /// A get-only auto-property that a constructor leaves unassigned stays null, and that holds for
    /// either member of these three descriptors.
    /// </summary>
    public IReadOnlyList<EventFieldDescriptor> Fields { get; }
    public IReadOnlyCollection<string> TicketStates { get; }
}
