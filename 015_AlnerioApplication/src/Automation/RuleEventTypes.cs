/*
 * Defines the event type names a trigger rule matches as string constants. All is built once by
 * reflection over this class's public static string literal fields. A constant added here
 * therefore joins the set without any other edit. The set compares ordinally, so a type string
 * must match exactly, including case.
 */
namespace Alnerio.Application.Automation;

// Canonical, wire-visible names for trigger event types. These are the JSON
// `type` strings a rule matches; renaming one is a wire break.
public static class RuleEventTypes
{
    /// <summary>
    /// Each value spells out its own constant name. The reflection filter keeps these fields
    /// because const fields are literal. The static readonly All field is not literal, so it never
    /// lists itself.
    /// </summary>
    public const string TicketStateChanged = "TicketStateChanged";
    public const string PaymentAdded = "PaymentAdded";
    public const string OrderSubmitted = "OrderSubmitted";
    public const string OrderLineAdded = "OrderLineAdded";
    public const string TicketCreated = "TicketCreated";
    public const string TicketVoided = "TicketVoided";
    public const string TicketEntityLinked = "TicketEntityLinked";
    public const string TicketEntityUnlinked = "TicketEntityUnlinked";
    public const string EntityStateChanged = "EntityStateChanged";
    public const string ShiftOpened = "ShiftOpened";
    public const string ShiftClosed = "ShiftClosed";
    public const string TicketTypeChanged = "TicketTypeChanged";
    public const string TicketDepartmentChanged = "TicketDepartmentChanged";
    public const string TicketStatusChanged = "TicketStatusChanged";
    public const string TicketKitchenReady = "TicketKitchenReady";
    public const string ManualTrigger = "ManualTrigger";
    public const string OrdersSent = "OrdersSent";
    public const string TicketTimerChanged = "TicketTimerChanged";
    public const string ProductAvailabilityChanged = "ProductAvailabilityChanged";

    // Full catalog of the constants above.
    public static readonly IReadOnlySet<string> All =
        typeof(RuleEventTypes)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(f => f.IsLiteral && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue()!)
            .ToHashSet(StringComparer.Ordinal);
}
