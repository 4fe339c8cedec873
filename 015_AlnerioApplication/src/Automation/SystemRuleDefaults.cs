using Alnerio.Domain.Automation.Aggregates;

namespace Alnerio.Application.Automation;

/// <summary>
/// Canonical definitions of the tenant-seeded automation rules. Pure and side-effect
/// free: each factory returns a start-to-end new <see cref="RuleDefinition"/> aggregate
/// using only domain capabilities. The seeder persists new instances directly.
///
/// Each system rule carries a stable <c>SystemKey</c> —
/// the identity the seeder reconciles against.
/// </summary>
public static class SystemRuleDefaults
{
    // ---- Stable identities -------------------------------------------------
    public const string DeductInventoryKey = "sys:deduct-inventory-close";
    /// <summary>
    /// Every SystemKey is the identity the seeder reconciles against, so changing one value makes
    /// existing tenants' rules look absent rather than edited.
    /// </summary>
    public const string PrintReceiptKey = "sys:print-receipt-close";
    public const string ReverseInventoryReopenKey = "sys:reverse-inventory-reopen";
    public const string EntityOccupiedFirstOrderKey = "sys:entity-occupied-first-order";
    public const string EntityReleaseKey = "sys:entity-available-close";
    public const string EntitySeatKey = "sys:entity-occupied-seat";
    public const string StationSeatKey = "sys:station-seat";
    public const string StationReleaseKey = "sys:station-release";
    public const string ClosedVoidReverseKey = "sys:reverse-inventory-closed-void";
    public const string KdsSendKey = "sys:kds-send";
    public const string KitchenSendPrintKey = "sys:print-kitchen-send";


    // ---- Display names and conditions ----
    public const string DeductInventoryRuleName = "Deduct inventory on ticket close";
    /// <summary>
    /// Conditions are compared after canonicalization, so whitespace and key order here do not
    /// matter, but values and operators must match stored rules exactly.
    /// </summary>
    public const string DeductInventoryCondition =
        "{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"}";

    public const string PrintReceiptRuleName = "Print receipt on ticket close";
    /// <summary>
    /// The factory seeds this single-compare form, so a stored rule with the closeWasHeld check
    /// does not match CreatePrintReceiptRule.
    /// </summary>
    public const string PrintReceiptConditionLegacy =
        "{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"}";
    /// <summary>
    /// Adds ticket.closeWasHeld == false, so a close that was held would not print. No factory in
    /// this file uses it.
    /// </summary>
    public const string PrintReceiptConditionUnlessHeld =
        "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"},{\"type\":\"compare\",\"field\":\"ticket.closeWasHeld\",\"operator\":\"eq\",\"value\":false}]}";

    /// <summary>Alias for the current print-receipt-close condition.</summary>
    public const string PrintReceiptCondition = PrintReceiptConditionLegacy;

    public const string ReverseInventoryReopenRuleName = "Reverse inventory on ticket reopen";
    public const string ReverseInventoryReopenCondition =
        "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Open\"},{\"type\":\"compare\",\"field\":\"ticket.previousState\",\"operator\":\"eq\",\"value\":\"Closed\"}]}";

    public const string EntityOccupiedFirstOrderRuleName = "Set entity Occupied on first order";

    public const string EntityReleaseRuleName = "Set entity Available on ticket close";
    /// <summary>
    /// Fires only on Closed. The current EntityReleaseCondition also fires on Voided.
    /// </summary>
    public const string EntityReleaseConditionLegacy =
        "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"},{\"type\":\"compare\",\"field\":\"ticket.hasEntityLinks\",\"operator\":\"eq\",\"value\":true}]}";
    /// <summary>
    /// The "in" operator lets one rule release the entity on both Closed and Voided tickets that
    /// have entity links.
    /// </summary>
    public const string EntityReleaseCondition =
        "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"in\",\"value\":[\"Closed\",\"Voided\"]},{\"type\":\"compare\",\"field\":\"ticket.hasEntityLinks\",\"operator\":\"eq\",\"value\":true}]}";

    // Submit-time KDS route send.
    public const string KdsSendRuleName = "Send to KDS on order submit";
    /// <summary>
    /// An "and" node with no children; its comment marks it always-true, in node-tree shape.
    /// </summary>
    public const string KdsSendCondition =
        "{\"type\":\"and\",\"children\":[]}";  // always-true node-tree

    /// <summary>Seat the entity on ANY attach (not only the first order).
    /// Condition is always-true.</summary>
    public const string EntitySeatRuleName = "Set entity Occupied on seat";
    /// <summary>
    /// Uses a different always-true shape ("true") from KdsSendCondition, so the two strings never
    /// compare equal in canonical form.
    /// </summary>
    public const string EntitySeatCondition = "{\"type\":\"true\"}";

    /// <summary>Start the station's remaining time the moment its
    /// session starts (event timer.action == Started) — before any order exists.</summary>
    public const string StationSeatRuleName = "Seat the station when its session starts";

    /// <summary>Reset the station to its default state ("@default"
    /// sentinel) when its session ends (Stopped/Cancelled).</summary>
    public const string StationReleaseRuleName = "Release the station when its session ends";
    public const string StationSeatCondition =
        "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"timer.action\",\"operator\":\"eq\",\"value\":\"Started\"},{\"type\":\"compare\",\"field\":\"timer.hasStation\",\"operator\":\"eq\",\"value\":true}]}";
    public const string StationReleaseCondition =
        "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"timer.action\",\"operator\":\"in\",\"value\":[\"Stopped\",\"Cancelled\"]},{\"type\":\"compare\",\"field\":\"timer.hasStation\",\"operator\":\"eq\",\"value\":true}]}";
    public const string StationReleaseActionParameters =
        "{\"entityType\":\"*\",\"newState\":\"@default\"}";

    /// <summary>Set any entity type (entityType "*") to Occupied.</summary>
    public const string EntityOccupiedActionParameters =
        "{\"entityType\":\"*\",\"newState\":\"Occupied\"}";

    public const string ClosedVoidReverseRuleName = "Reverse inventory on closed ticket void";
    public const string ClosedVoidReverseCondition =
        "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Voided\"},{\"type\":\"compare\",\"field\":\"ticket.previousState\",\"operator\":\"eq\",\"value\":\"Closed\"}]}";

    /// <summary>
    /// Print the generated kitchen ticket set on OrdersSent.
    /// </summary>
    public const string KitchenSendPrintRuleName = "Print kitchen tickets on send";

    /// <summary>
    /// Priorities 1 to 10 are the transactional rules. KDS send uses 11 so it orders after them.
    /// </summary>
    public static RuleDefinition CreateDeductInventoryRule(Guid tenantId)
    {
        var rule = RuleDefinition.Create(
            tenantId,
            name: DeductInventoryRuleName,
            eventType: "TicketStateChanged",
            conditionsJson: DeductInventoryCondition,
            sortOrder: 1,
            isSystem: true,
            bootstrapKey: DeductInventoryKey);
        // A Transactional action inside a system rule.
        rule.AddAction(tenantId, "DeductInventory", "{}", sortOrder: 1,
            executionMode: "Transactional");
        return rule;
    }

    public static RuleDefinition CreatePrintReceiptRule(Guid tenantId)
    {
        var rule = RuleDefinition.Create(
            tenantId,
            name: PrintReceiptRuleName,
            eventType: "TicketStateChanged",
            conditionsJson: PrintReceiptConditionLegacy,
            sortOrder: 2,
            isSystem: true,
            bootstrapKey: PrintReceiptKey);
        rule.AddAction(tenantId, "Print", "{}", sortOrder: 1,
            executionMode: "Transactional");
        return rule;
    }

    public static RuleDefinition CreateReverseInventoryReopenRule(Guid tenantId)
    {
        var rule = RuleDefinition.Create(
            tenantId,
            name: ReverseInventoryReopenRuleName,
            eventType: "TicketStateChanged",
            conditionsJson: ReverseInventoryReopenCondition,
            sortOrder: 3,
            isSystem: true,
            bootstrapKey: ReverseInventoryReopenKey);
        rule.AddAction(tenantId, "ReverseInventory", "{}", sortOrder: 1,
            executionMode: "Transactional");
        return rule;
    }

    public static RuleDefinition CreateEntityOccupiedFirstOrderRule(Guid tenantId)
    {
        // The name says first order, but the condition is EntitySeatCondition (always-true), so
        // every OrderLineAdded sets the entity Occupied.
        var rule = RuleDefinition.Create(
            tenantId,
            name: EntityOccupiedFirstOrderRuleName,
            eventType: "OrderLineAdded",
            conditionsJson: EntitySeatCondition,   // seat on ANY order attach
            sortOrder: 4,
            isSystem: true,
            bootstrapKey: EntityOccupiedFirstOrderKey);
        // Shares its parameters with the seat and station-seat rules, so editing
        // EntityOccupiedActionParameters changes all three.
        rule.AddAction(tenantId, "UpdateEntityState", EntityOccupiedActionParameters,
            sortOrder: 1, executionMode: "Transactional");
        return rule;
    }

    public static RuleDefinition CreateEntityReleaseRule(Guid tenantId)
    {
        var rule = RuleDefinition.Create(
            tenantId,
            name: EntityReleaseRuleName,
            eventType: "TicketStateChanged",
            conditionsJson: EntityReleaseCondition,
            sortOrder: 5,
            isSystem: true,
            bootstrapKey: EntityReleaseKey);
        rule.AddAction(tenantId, "UpdateEntityState",
            "{\"entityType\":\"*\",\"newState\":\"Available\"}",
            sortOrder: 1, executionMode: "Transactional");
        return rule;
    }

    /// <summary>
    /// Sends the order to KDS when it is submitted; the single SendToKds action runs
    /// transactionally.
    /// </summary>
    public static RuleDefinition CreateKdsSendRule(Guid tenantId)
    {
        // This rule is the only one with withTransaction false at rule level. Its single action
        // still asks for a transaction.
        var rule = RuleDefinition.Create(
            tenantId,
            name: KdsSendRuleName,
            eventType: "OrderSubmitted",
            conditionsJson: KdsSendCondition,
            sortOrder: 11,                  // after the transactional rules (1-10)
            isSystem: true,
            bootstrapKey: KdsSendKey);
        rule.AddAction(tenantId, "SendToKds", "{}", sortOrder: 1,
            executionMode: "Transactional");
        return rule;
    }

    /// <summary>The entity becomes Occupied the moment it is
    /// attached to a ticket, independent of ordering or posting state.</summary>
    public static RuleDefinition CreateEntitySeatRule(Guid tenantId)
    {
        var rule = RuleDefinition.Create(
            tenantId,
            name: EntitySeatRuleName,
            eventType: "TicketEntityLinked",
            conditionsJson: EntitySeatCondition,
            sortOrder: 6,
            isSystem: true,
            bootstrapKey: EntitySeatKey);
        rule.AddAction(tenantId, "UpdateEntityState", EntityOccupiedActionParameters,
            sortOrder: 1, executionMode: "Transactional");
        return rule;
    }

    /// <summary>The station's remaining time starts the moment
    /// its session starts (timer action Started), regardless of ordering or posting.
    /// Start-to-end new instances: one rule sets the station Occupied, the
    /// other resets it to its default state when the session ends.</summary>
    public static IReadOnlyList<RuleDefinition> CreateStationRules(Guid tenantId)
    {
        // Seat and release both listen to TicketTimerChanged. Their conditions split on
        // timer.action, and both require timer.hasStation.
        var stationSeat = RuleDefinition.Create(
            tenantId,
            name: StationSeatRuleName,
            eventType: "TicketTimerChanged",
            conditionsJson: StationSeatCondition,
            sortOrder: 8,
            isSystem: true,
            bootstrapKey: StationSeatKey);
        stationSeat.AddAction(tenantId, "UpdateEntityState", EntityOccupiedActionParameters,
            sortOrder: 1, executionMode: "Transactional");

        var stationRelease = RuleDefinition.Create(
            tenantId,
            name: StationReleaseRuleName,
            eventType: "TicketTimerChanged",
            conditionsJson: StationReleaseCondition,
            sortOrder: 9,
            isSystem: true,
            bootstrapKey: StationReleaseKey);
        stationRelease.AddAction(tenantId, "UpdateEntityState", StationReleaseActionParameters,
            sortOrder: 1, executionMode: "Transactional");

        // Seat comes first and release second. Callers that index this list depend on that order.
        return [stationSeat, stationRelease];
    }

    public static RuleDefinition CreateClosedVoidReverseRule(Guid tenantId)
    {
        var rule = RuleDefinition.Create(
            tenantId,
            name: ClosedVoidReverseRuleName,
            eventType: "TicketStateChanged",
            conditionsJson: ClosedVoidReverseCondition,
            sortOrder: 10,
            isSystem: true,
            bootstrapKey: ClosedVoidReverseKey);
        // Same action as the reopen rule; the previousState Closed check limits reversal to
        // tickets whose stock was deducted on close.
        rule.AddAction(tenantId, "ReverseInventory", "{}", sortOrder: 1,
            executionMode: "Transactional");
        return rule;
    }

    /// <summary>
    /// The generated kitchen ticket set and the send slip are separate
    /// documents, printed in order by one action each. Both are
    /// Transactional.
    /// </summary>
    public static RuleDefinition CreateKitchenSendPrintRule(Guid tenantId, Guid kitchenSlipId, Guid sendSlipId)
    {
        // Reuses the KDS always-true condition, so the shape check treats both rules' conditions
        // as the same.
        var rule = RuleDefinition.Create(
            tenantId,
            name: KitchenSendPrintRuleName,
            eventType: "OrdersSent",
            conditionsJson: KdsSendCondition,      // always-true, node-tree shape
            sortOrder: 7,
            isSystem: true,
            bootstrapKey: KitchenSendPrintKey);
        // The Guid is written in its default hyphenated "D" format. Both slip ids are required, so
        // this factory needs the document ids up front.
        rule.AddAction(tenantId, "ExecutePrintDocument", $"{{\"documentId\":\"{kitchenSlipId}\"}}",
            sortOrder: 1, executionMode: "Transactional");
        // sortOrder 2 prints the send slip after the kitchen ticket set. The shape check compares
        // actions in SortOrder sequence.
        rule.AddAction(tenantId, "ExecutePrintDocument", $"{{\"documentId\":\"{sendSlipId}\"}}",
            sortOrder: 2, executionMode: "Transactional");
        return rule;
    }
}
