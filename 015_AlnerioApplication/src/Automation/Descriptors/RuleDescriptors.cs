/*
 * Holds the fixed catalogues of event and action descriptors, built once when the class is first
 * used. Each descriptor is a single shared instance. A descriptor class becomes part of these
 * collections only by being listed here.
 */
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Descriptors;

public static class RuleDescriptors
{
    /// <summary>
    /// Nineteen event descriptors. Order here is the order in which the list yields them, and the
    /// interface type exposes no way to add or remove entries.
    /// </summary>
    public static readonly IReadOnlyList<IEventTypeDescriptor> Events =
    [
        new TicketStateChangedDescriptor(), new PaymentAddedDescriptor(), new OrderSubmittedDescriptor(), new TicketCreatedDescriptor(), new TicketVoidedDescriptor(), new EntityStateChangedDescriptor(),
        new ShiftOpenedDescriptor(), new ShiftClosedDescriptor(), new OrderLineAddedDescriptor(), new TicketEntityLinkedDescriptor(), new TicketEntityUnlinkedDescriptor(),
        new TicketTypeChangedDescriptor(),
        new TicketDepartmentChangedDescriptor(), new TicketStatusChangedDescriptor(), new TicketKitchenReadyDescriptor(), new ManualTriggerDescriptor(),
        new OrdersSentDescriptor(), new TicketTimerChangedDescriptor(), new ProductAvailabilityChangedDescriptor()
    ];

    /// <summary>
    /// Nine action descriptors, each identified by its own ActionType string.
    /// </summary>
    public static readonly IReadOnlyList<IActionTypeDescriptor> Actions =
    [
        new DeductInventoryActionDescriptor(), new ReverseInventoryActionDescriptor(), new PrintActionDescriptor(), new UpdateEntityStateActionDescriptor(),
        new SetTagActionDescriptor(), new ShowMessageActionDescriptor(), new SendToKdsActionDescriptor(), new ChangeTicketStateActionDescriptor(),
        new ExecutePrintDocumentActionDescriptor()
    ];
}
