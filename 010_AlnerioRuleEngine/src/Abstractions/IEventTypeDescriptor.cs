namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Descriptor for an event type.
/// Each module implements this interface to provide metadata about an event type.
/// </summary>
public interface IEventTypeDescriptor
{
    /// <summary>
    /// Unique identifier for the event type (e.g., "sales.salesinvoice.onCreated").
    /// </summary>
    string EventType { get; }

    /// <summary>
    /// Display name in Arabic.
    /// </summary>
    string DisplayNameAr { get; }

    /// <summary>
    /// Display name in English.
    /// </summary>
    string DisplayNameEn { get; }

    /// <summary>
    /// Fields available in the event payload.
    /// </summary>
    IReadOnlyList<EventFieldDescriptor> Fields { get; }

    /// <summary>True when at least one module command supplies a non-empty
    /// current+additions+removals line set for this event.</summary>
    bool SuppliesLineSet => false;

    /// <summary>Canonical finite ticket-state names emitted by this event.</summary>
    IReadOnlyCollection<string>? TicketStates => null;
    /// <summary>True when the custody command invokes pre-save rule gates.</summary>
    bool BeforeSave => false;
}
