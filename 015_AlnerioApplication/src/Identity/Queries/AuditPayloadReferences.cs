using System.Text.Json;

namespace Alnerio.Application.Identity.Queries;

/// <summary>
/// Kind is one of the lowercase kind strings from the tables below; Id is never Guid.Empty when
/// produced by this class.
/// </summary>
public readonly record struct AuditReferenceCandidate(string Kind, Guid Id);

/// <summary>
/// Property is the property name the id was found under, or the enclosing property's name when the
/// id sits in a wrapping "value" object.
/// </summary>
public readonly record struct AuditReferenceOccurrence(string Property, AuditReferenceCandidate Candidate);

/// <summary>
/// Stateless, so the static tables are only read after initialisation, and concurrent calls share
/// them without locking.
/// </summary>
public static class AuditPayloadReferences
{
    /// <summary>
    /// Several names map to one kind, so one kind can come from many properties; a key added twice
    /// would throw at type initialisation.
    /// </summary>
    private static readonly Dictionary<string, string> KindByProperty = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ticketId"] = "ticket",
        ["orderLineId"] = "orderLine",
        ["orderLineIds"] = "orderLine",
        ["productId"] = "product",
        ["productIds"] = "product",
        ["variantId"] = "variant",
        ["groupId"] = "modifierGroup",
        ["modifierGroupId"] = "modifierGroup",
        ["modifierId"] = "modifier",
        ["productRecipeId"] = "recipe",
        ["optionId"] = "recipeSubstitute",
        ["categoryId"] = "category",
        ["categoryIds"] = "category",
        ["parentCategoryId"] = "category",
        ["calculationTypeId"] = "calculationType",
        ["calculationId"] = "calculationType",
        ["branchId"] = "branch",
        ["sourceBranchId"] = "branch",
        ["destinationBranchId"] = "branch",
        ["storeId"] = "store",
        ["draftId"] = "importDraft",
        ["sourceStoreId"] = "store",
        ["destinationStoreId"] = "store",
        ["stockTransferId"] = "stockTransfer",
        ["userId"] = "user",
        ["createdByUserId"] = "user",
        ["initiatedByUserId"] = "user",
        ["destroyedByUserId"] = "user",
        ["witnessUserId"] = "user",
        ["triggeredByUserId"] = "user",
        ["roleId"] = "role",
        ["terminalId"] = "terminal",
        // ShiftClosed carries the drawer's own terminal under a purpose-named key.
        ["drawerTerminalId"] = "terminal",
        ["departmentId"] = "department",
        ["departmentIds"] = "department",
        // The template admin audits two Department references; the generic-command switch below
        // cannot see inside TemplateEditor's TemplateChanged envelope payload, so the
        // audited properties must be named explicitly.
        ["defaultDepartmentId"] = "department",
        ["targetDepartmentId"] = "department",
        ["ticketTypeId"] = "ticketType",
        ["ticketTypeIds"] = "ticketType",
        ["mainForTicketTypeIds"] = "ticketType",
        ["paymentMethodId"] = "paymentMethod",
        // OrderRefunded carries the refund method under this name (the reversal kind
        // is non-persisted, so the history's own reference is the only source).
        ["refundMethodId"] = "paymentMethod",
        ["refundMethod"] = "paymentMethod",
        ["shiftId"] = "shift",
        ["customerId"] = "customer",
        ["entityId"] = "entity",
        ["entityInstanceId"] = "entity",
        ["targetEntityInstanceId"] = "entity",
        ["entityTypeId"] = "entityType",
        // EntityTypeValidationRuleSet
        // audits two references of kind "entityType" under this name, and the generic-command
        // switch below cannot see inside the EntityAdmin envelope payload.
        ["stationEntityTypeId"] = "entityType",
        ["requiredEntityTypeIds"] = "entityType",
        // The ticket deletion/print/payment audits name these properties explicitly, because
        // the generic-command switch below cannot see inside the TicketCommand
        // envelope payload.
        ["ticketNumeratorId"] = "ticketNumerator",
        ["defaultPrintTemplateId"] = "template",
        ["inventoryItemId"] = "inventoryItem",
        ["substituteInventoryItemId"] = "inventoryItem",
        ["uomId"] = "uom",
        ["baseUomId"] = "uom",
        ["batchStockId"] = "batch",
        ["serialNumberRecordId"] = "serial",
        ["batchRecallId"] = "batchRecall",
        ["recallId"] = "batchRecall",
        ["rmaId"] = "rma",
        ["supplierId"] = "supplier",
        ["purchaseOrderId"] = "purchaseOrder",
        ["purchaseOrderLineId"] = "purchaseOrderLine",
        ["purchaseInvoiceId"] = "purchaseInvoice",
        ["purchaseInvoiceLineId"] = "purchaseInvoiceLine",
        ["supplierReturnId"] = "supplierReturn",
        ["stockCountId"] = "stockCount",
        ["printerId"] = "printer",
        // PrinterBoundToScreen names its Document payload's own BoundPrinter key.
        ["boundPrinterId"] = "printer",
        ["templateId"] = "template",
        ["documentId"] = "printDocument",
        ["receiptPrinterId"] = "printer",
        ["fallbackPrinterId"] = "printer",
        ["stationId"] = "kdsStation",
        // EntityScreenAdmin envelopes (rule-action ledger): the shared
        // RuleActionHandler/TerminalAwareActionHandler/TableJoinHandler/
        // StatusTransitionHandler/TicketTimerHandler command payloads name their
        // audited references under these keys (entity-screens/README.md §4.2).
        ["ruleId"] = "rule",
        ["statusGroupId"] = "statusGroup",
        ["statusStateId"] = "ticketStatusState",
        ["expectedStatusStateId"] = "ticketStatusState",
        ["closesTicketStateId"] = "ticketStatusState",
        ["voidsTicketStateId"] = "ticketStatusState",
        ["timerId"] = "ticketTimer",
        ["priceListId"] = "priceList",
        ["menuId"] = "menu",
        // The TableJoin* command payloads name a child entity-screen id (the
        // join's join-target screen) and a child set (auto-close multi-delete).
        ["entityScreenIds"] = "entityScreen",
        ["screenId"] = "entityScreen",
        ["entityInstanceIds"] = "entity",
        // The restore-defaults envelope names its branch set under a list key.
        ["restoreDailyBranchIds"] = "branch",
        // The kitchen bell path names its
        // announcer under the command's own key, and CollapseKitchenRoutes
        // names its audited references under these two envelope keys (see
        // KindForProperty's CollapseKitchenRoutes special case below).
        ["deviceId"] = "printer",
        ["issuanceId"] = "receiptIssuance",
        // A payment-graph command names its payment id nested inside a transition
        // envelope (e.g. PaymentCaptured { payment: { paymentId } }) or a
        // profile-envelope key (BankTransferProfileChanged { paymentMethodId }),
        // and the customer-return command names its return id.
        ["paymentId"] = "payment",
        ["returnId"] = "customerReturn",
    };

    // Ordered most-specific-first.
    private static readonly (string Needle, string Kind)[] KindByCommandName =
    [
        ("EntityScreen", "entityScreen"),
        ("EntityInstance", "entity"),
        ("TicketNumerator", "ticketNumerator"),
        ("PaymentMethod", "paymentMethod"),
        ("EntityType", "entityType"),
        ("TicketType", "ticketType"),
        ("CalculationType", "calculationType"),
        ("InventoryItem", "inventoryItem"),
        ("KdsStation", "kdsStation"),
        // "KdsStation" already catches the Controller's KDS-management commands; the
        // scale-facade controller has its own needle.
        ("ScaleBarcodeRule", "scaleBarcodeRule"),
        ("PrintDocument", "printDocument"),
        ("PriceList", "priceList"),
        ("Menu", "menu"),
        ("Department", "department"),
        ("Template", "template"),
        ("Printer", "printer"),
        ("Category", "category"),
        ("Branch", "branch"),
        ("Role", "role"),
        ("User", "user"),
        ("Uom", "uom"),
        ("Customer", "customer"),
        ("SupplierReturn", "supplierReturn"),
        ("Supplier", "supplier"),
        ("Variant", "variant"),
        // LAST: StockCount / StockTransfer commands also contain "ProductId".
        ("Product", "product"),
    ];

    /// <summary>
    /// Flattens CollectOccurrences to bare candidates in the same order, duplicates included.
    /// </summary>
    public static IReadOnlyList<AuditReferenceCandidate> Collect(string action, string payload)
        => CollectOccurrences(action, payload).Select(o => o.Candidate).ToList();

    /// <summary>
    /// Never throws on bad input: empty, whitespace-only or malformed JSON, and a non-object root,
    /// all yield an empty list.
    /// </summary>
    public static IReadOnlyList<AuditReferenceOccurrence> CollectOccurrences(string action, string payload)
    {
        var found = new List<AuditReferenceOccurrence>();
        // Also guards JsonDocument.Parse, which throws on empty input rather than returning a
        // document.
        if (string.IsNullOrWhiteSpace(payload))
            return found;

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(payload);
        }
        catch (JsonException)
        {
            return found;
        }

        // JsonDocument holds pooled buffers, so it is disposed once the walk ends; nothing
        // retained in "found" refers to it, because the ids are copied out as Guid values.
        using (doc)
        {
            // Only an object root is walked; a bare array or scalar payload yields no occurrences.
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                Walk(doc.RootElement, propertyName: null, action, found);
        }

        return found;
    }

    /// <summary>
    /// Exposed so the service can decide which
    /// FLAT payload properties are worth a closed-set table gating-set lookup —
    /// without it every string-GUID-valued property in every flat payload would
    /// trigger a query.
    /// </summary>
    public static string? KindForProperty(string propertyName, string action)
    {
        // An exact property name, compared case-insensitively, always wins over the action-based
        // rules below, so "productId" stays "product" even inside a StockCount command.
        if (KindByProperty.TryGetValue(propertyName, out var exactKind))
            return exactKind;
        // CollapseKitchenRoutes: the payload names its
        // retained and released printers under "kept" and "dropped" (not the
        // generic "id"/"orderedIds" keys below) — scoped to exactly that action,
        // not a blanket name-keyed rule.
        if (action == "KitchenRoutesCollapsed"
            && (propertyName.Equals("kept", StringComparison.Ordinal)
                || propertyName.Equals("dropped", StringComparison.Ordinal)))
            return "printer";
        // Any property name other than "id" or "orderedIds" that missed the table has no kind, so
        // the action name is consulted only for these two generic keys.
        if (!propertyName.Equals("id", StringComparison.OrdinalIgnoreCase)
            && !propertyName.Equals("orderedIds", StringComparison.OrdinalIgnoreCase))
            return null;

        // First match wins, so the table order decides the kind: a command name containing both
        // "EntityType" and "Type" resolves by the earlier, longer needle. The match is
        // case-sensitive, unlike the property table.
        foreach (var (needle, kind) in KindByCommandName)
            if (action.Contains(needle, StringComparison.Ordinal))
                return kind;

        return null;
    }

    /// <summary>
    /// Row kinds are matched case-sensitively against the row's "kind" string, unlike property
    /// names.
    /// </summary>
    private static readonly Dictionary<string, string> KindByRowKind = new(StringComparer.Ordinal)
    {
        ["EntityType"] = "entityType",
        ["EntityScreen"] = "entityScreen",
        ["Numerator"] = "ticketNumerator",
        ["TicketType"] = "ticketType",
        ["Department"] = "department",
        ["StatusGroup"] = "statusGroup",
        ["Rule"] = "rule",
    };

    // kindOverride: an explicit kind for the string value under the current
    // property, taken from the enclosing object's row `kind`; when absent the
    // kind is resolved from the property name and the action.
    private static void Walk(
        JsonElement element,
        string? propertyName,
        string action,
        List<AuditReferenceOccurrence> found,
        string? kindOverride = null)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                string? siblingKind = null;
                // A row's own string "kind" only counts when it appears in KindByRowKind; unknown
                // row kinds leave siblingKind null and "id" falls back to the action-name lookup.
                if (element.TryGetProperty("kind", out var k)
                    && k.ValueKind == JsonValueKind.String
                    && KindByRowKind.TryGetValue(k.GetString()!, out var kind))
                    siblingKind = kind;

                foreach (var child in element.EnumerateObject())
                {
                    // Properties starting with '$' are metadata keys, not payload data, and their
                    // subtrees are skipped entirely, so ids nested under them are never reported.
                    if (child.Name.StartsWith('$'))
                        continue;

                    // A wrapped "value" has no name of its own, so the property
                    // we were already inside (e.g. "productId") carries over.
                    var childProperty = child.Name.Equals("value", StringComparison.OrdinalIgnoreCase)
                        && propertyName is not null
                        ? propertyName
                        : child.Name;

                    // Sibling `kind` (resource list rows): the page's resources are
                    // a mix of kinds, so the page row's own `kind` names `id`.
                    // String-equals parse: extend KindByRowKind, not
                    // this mapping, when a new row kind needs auditing.
                    var childKindOverride = siblingKind is not null
                        && child.Name.Equals("id", StringComparison.OrdinalIgnoreCase)
                        ? siblingKind
                        : null;

                    // The row-kind override reaches only the direct "id" child's value; deeper
                    // objects compute their own sibling kind from scratch.
                    Walk(child.Value, childProperty, action, found, childKindOverride);
                }
                break;

            // Numbers, booleans and nulls fall through the switch and are ignored, so only
            // string-encoded GUIDs are ever found.
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    Walk(item, propertyName, action, found);
                break;

            case JsonValueKind.String:
                // A string directly inside a root-level array, or at the root itself, has no
                // property name and is never a reference.
                if (propertyName is null)
                    break;

                // The row-kind override beats both the property table and the action-name lookup.
                var resolvedKind = kindOverride ?? KindForProperty(propertyName, action);
                if (resolvedKind is null)
                    break;

                // Only canonical hyphenated GUID text ("D" format, 36 characters) counts; braced,
                // N-format or numeric values are ignored, and the all-zero GUID is dropped so
                // placeholder ids never become references.
                if (Guid.TryParseExact(element.GetString(), "D", out var id) && id != Guid.Empty)
                    found.Add(new AuditReferenceOccurrence(propertyName, new AuditReferenceCandidate(resolvedKind, id)));
                break;
        }
    }
}
