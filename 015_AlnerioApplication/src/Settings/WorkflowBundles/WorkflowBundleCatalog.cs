/*
 * Defines a catalog of ready-made work-model bundles as immutable records, which `All` exposes and
 * `Find` looks up by key. Four bundles are written out field by field. Twelve more are generated
 * by `CreateStatusFlowBundles` from the `Bundle` and `Flow` helpers, then reshaped with `with`
 * expressions that swap in rules, entity types or extra states. Keys follow a "wf:{bundle}:{part}"
 * pattern, while status groups built by `Flow` use "wf:shared:{code}:statuses", so bundles built
 * from one flow share a group key. The internal rider helpers let `WithRiderTypeName` retarget
 * shipped rider rules to a differently named rider entity type.
 */
using Alnerio.Domain.Settings.Enums;
using Alnerio.Domain.POS.Enums;
using System.Text.Json;
using StatusMoneyEffect = Alnerio.Domain.Automation.Enums.StatusMoneyEffect;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>The ready-made work models. Each is a thin domain pack: generic ticket types,
/// departments, status groups, numerators and rules referencing the universal actions.</summary>
public static class WorkflowBundleCatalog
{
    // Floor & Tables building blocks.
    public const string DineInKey = "dine_in";
    /// <summary>
    /// Bundle key, and also the ticket type code passed to the Takeaway ticket type row.
    /// </summary>
    public const string TakeawayKey = "takeaway";
    /// <summary>
    /// Bundle key that `Find` matches; `DeliveryStates.GroupCode` is a separate constant even
    /// though both hold the same text.
    /// </summary>
    public const string DeliveryKey = "delivery";
    public const string CaptainKey = "captain";
    /// <summary>
    /// Entity type key shared by DineIn and Captain, and the entity type the floor screen is bound
    /// to.
    /// </summary>
    public const string TableEntityTypeKey = "wf:shared:entity:table";
    /// <summary>
    /// Captain entity key; the Captain ticket type lists it beside the table key.
    /// </summary>
    public const string CaptainEntityTypeKey = "wf:captain:entity:captain";
    /// <summary>Exact system-floor name the UI special-cases (frontend owns the visual layout).</summary>
    public const string FloorScreenName = "الصالة";
    /// <summary>
    /// English name passed to the floor screen row next to the Arabic `FloorScreenName`.
    /// </summary>
    public const string FloorScreenNameEn = "Floor";
    public const int MaxTables = 50;

    // Fixed state schemas of the shared building-block types.
    private const string TableStatesJson = """[{"name":"Available","color":"#22C55E","icon":"","sortOrder":1},{"name":"Occupied","color":"#EF4444","icon":"","sortOrder":2},{"name":"Dirty","color":"#F59E0B","icon":"","sortOrder":3}]""";
    /// <summary>
    /// Captains have only Available and Occupied, with no third Dirty state like tables.
    /// </summary>
    private const string CaptainStatesJson = """[{"name":"Available","color":"#22C55E","icon":"","sortOrder":1},{"name":"Occupied","color":"#EF4444","icon":"","sortOrder":2}]""";
    // Tables are one building block any bundle references.
    private static readonly WorkflowBundleEntityTypeRow TableType = new(
        TableEntityTypeKey, "طاولة", "Table", "Available", TableStatesJson);
    /// <summary>
    /// Starts every captain in Available, a state that appears in `CaptainStatesJson`.
    /// </summary>
    private static readonly WorkflowBundleEntityTypeRow CaptainType = new(
        CaptainEntityTypeKey, "كابتن", "Captain", "Available", CaptainStatesJson);
    /// <summary>
    /// One screen instance shared by DineIn and Captain, bound to the table entity type.
    /// </summary>
    private static readonly WorkflowBundleScreenRow FloorScreen = new(FloorScreenName, TableEntityTypeKey, "utensils", 1, FloorScreenNameEn);

    /// <summary>
    /// Dine-in has no numerator, status group or rules; its department enters through the entity
    /// screen, so tickets start from the floor screen.
    /// </summary>
    public static readonly WorkflowBundleDefinition DineIn = new(
        DineInKey, "تناول داخلي", "Dine-In",
        new[] { TableType }, FloorScreen, true,
        Numerator: null,
        TicketType: new WorkflowBundleTicketTypeRow("wf:dine_in:type", DineInKey, "تناول داخلي", "Dine-In", "#10b981", "utensils", ScheduledAtMode.Hidden, false, false),
        Department: new WorkflowBundleDepartmentRow("wf:dine_in:dept", "صالة", "Dine-In", "#10b981", "utensils", DepartmentEntryMode.EntityScreen),
        StatusGroup: null,
        Rules: System.Array.Empty<WorkflowBundleRuleRow>());

    /// <summary>
    /// Takeaway has no entity types or screen and enters through the POS, so it is the plainest
    /// bundle.
    /// </summary>
    public static readonly WorkflowBundleDefinition Takeaway = new(
        TakeawayKey, "خارجي", "Takeaway",
        System.Array.Empty<WorkflowBundleEntityTypeRow>(), null, false,
        Numerator: null,
        TicketType: new WorkflowBundleTicketTypeRow("wf:takeaway:type", TakeawayKey, "خارجي", "Takeaway", "#f59e0b", "shopping-bag", ScheduledAtMode.Hidden, false, false),
        Department: new WorkflowBundleDepartmentRow("wf:takeaway:dept", "خارجي", "Takeaway", "#f59e0b", "shopping-bag", DepartmentEntryMode.Pos),
        StatusGroup: null,
        Rules: System.Array.Empty<WorkflowBundleRuleRow>());

    /// <summary>
    /// Delivery tickets are numbered "D-" with 4-digit padding and a daily reset. Their group has
    /// five states: new is initial, delivered closes the ticket and cancelled voids it. Cancel is
    /// allowed from every non-terminal state. The kitchen-ready rule moves new to ready only,
    /// forward only; the print rule follows.
    /// </summary>
    public static readonly WorkflowBundleDefinition Delivery = new(
        DeliveryKey, "توصيل", "Delivery",
        System.Array.Empty<WorkflowBundleEntityTypeRow>(), null, false,
        Numerator: new("wf:delivery:numerator", "توصيل D-", "D-", 4, NumeratorResetPolicy.Daily),
        TicketType: new WorkflowBundleTicketTypeRow("wf:delivery:type", DeliveryKey, "توصيل", "Delivery", "#ef4444", "truck", ScheduledAtMode.Optional, true, true),
        Department: new WorkflowBundleDepartmentRow("wf:delivery:dept", "توصيل", "Delivery", "#ef4444", "truck", DepartmentEntryMode.Customers),
        StatusGroup: new WorkflowBundleStatusGroupRow(
            "wf:delivery:statuses", "delivery", "التوصيل", "Delivery", 1,
            new[]
            {
                new WorkflowBundleStateRow("new", "جديد", "New", "#9CA3AF", true, false, 1),
                new WorkflowBundleStateRow("ready", "جاهز", "Ready", "#10B981", false, false, 2),
                new WorkflowBundleStateRow("out_for_delivery", "خرج للتوصيل", "Out for delivery", "#3B82F6", false, false, 3),
                new WorkflowBundleStateRow("delivered", "تم التوصيل", "Delivered", "#6B7280", false, true, 4, StatusMoneyEffect.ClosesTicket),
                new WorkflowBundleStateRow("cancelled", "ملغى", "Cancelled", "#EF4444", false, true, 5, StatusMoneyEffect.VoidsTicket)
            },
            new[] { ("new", "ready"), ("ready", "out_for_delivery"), ("out_for_delivery", "delivered"), ("new", "cancelled"), ("ready", "cancelled"), ("out_for_delivery", "cancelled") }),
        Rules: new[]
        {
            new WorkflowBundleRuleRow(
                "wf:delivery:rule:kitchen-ready", "التوصيل: جاهز عند انتهاء المطبخ", "Delivery: ready when the kitchen is done",
                "TicketKitchenReady", """{"type":"and","children":[]}""", 20,
                new[]
                {
                    new WorkflowBundleRuleActionRow(
                        "ChangeTicketState",
                        $$"""{"groupCode":"{{DeliveryStates.GroupCode}}","stateCode":"{{DeliveryStates.Ready}}","onlyFromCodes":"{{DeliveryStates.New}}","forwardOnly":"true"}""",
                        1)
                }),
            DeliveryPrintOutRule
        });

    // Captain: waiter-bound orders at a table.
    public static readonly WorkflowBundleDefinition Captain = new(
        CaptainKey, "كابتن", "Captain",
        new[] { CaptainType, TableType }, FloorScreen, false,
        Numerator: null,
        TicketType: new WorkflowBundleTicketTypeRow(
            "wf:captain:type", CaptainKey, "كابتن", "Captain",
            "#8b5cf6", "users", ScheduledAtMode.Hidden, false, false,
            new[] { CaptainEntityTypeKey, TableEntityTypeKey }),
        Department: new WorkflowBundleDepartmentRow("wf:captain:dept", "كابتن", "Captain", "#8b5cf6", "users", DepartmentEntryMode.EntityScreen),
        StatusGroup: null,
        Rules: System.Array.Empty<WorkflowBundleRuleRow>());

    /// <summary>
    /// Static fields initialize in text order, so this line must stay below DineIn, Takeaway,
    /// Delivery and Captain. Placed above them, it would collect nulls. CreateStatusFlowBundles also reads
    /// Delivery, which is set by then.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowBundleDefinition> All = new List<WorkflowBundleDefinition> { DineIn, Takeaway, Delivery, Captain }.Concat(CreateStatusFlowBundles()).ToList();

    /// <summary>
    /// Compares ordinally, so "Delivery" does not match "delivery". It returns null when no key
    /// matches, and the first match in `All` order otherwise.
    /// </summary>
    public static WorkflowBundleDefinition? Find(string key) =>
        All.FirstOrDefault(b => string.Equals(b.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Builds the twelve generated bundles. Each one is created by `Bundle`, and any rules that
    /// need the bundle's own key or names are attached afterwards with `with`.
    /// </summary>
    private static IReadOnlyList<WorkflowBundleDefinition> CreateStatusFlowBundles()
    {
        // Pickup flow: new → preparing → ready → collected, plus cancelled from the first three
        // steps.
        var pickupFlow = Flow(
            "pickup", "الاستلام", "Pickup",
            ("new", "جديد", "New"), ("preparing", "قيد التحضير", "Preparing"),
            ("ready", "جاهز", "Ready"), ("collected", "تم الاستلام", "Collected"));
        // Adds a new → ready shortcut, so the kitchen-ready rule in `PickupRules`, which accepts
        // "new,preparing", can skip preparing.
        pickupFlow = pickupFlow with { Transitions = pickupFlow.Transitions.Concat(new[] { ("new", "ready") }).ToArray() };
        // Home-delivery flow whose second step is "picking"; `WithRiders` on the retail and
        // pharmacy bundles uses it as the step the rider move starts from.
        var deliveryFlow = Flow(
            "home_delivery", "التوصيل للمنازل", "Home delivery",
            ("new", "جديد", "New"), ("picking", "قيد التجهيز", "Picking"),
            ("out_for_delivery", "خرج للتوصيل", "Out for delivery"), ("delivered", "تم التوصيل", "Delivered"));
        // `PickupRules` needs the finished bundle's key and names, so the rules are attached on
        // the next line.
        var counter = Bundle("counter_pickup", "استلام من الكاونتر", "Counter pickup", "", 3, NumeratorResetPolicy.Daily, ScheduledAtMode.Hidden, false, false, pickupFlow, "shopping-bag");
        counter = counter with { Rules = PickupRules(counter, pickupFlow.Code) };
        // Phone orders differ from counter orders by the "P-" prefix, an optional schedule and a
        // customer, which also switches the department to customer entry.
        var phone = Bundle("phone_pickup", "طلب هاتفي للاستلام", "Phone pickup", "P-", 3, NumeratorResetPolicy.Daily, ScheduledAtMode.Optional, true, false, pickupFlow, "phone");
        phone = phone with { Rules = PickupRules(phone, pickupFlow.Code) };
        // Retail delivery sets both the customer and address flags, like Delivery, and takes rider
        // rules on the next line.
        var retail = Bundle("retail_delivery", "توصيل للمنازل", "Retail delivery", "D-", 4, NumeratorResetPolicy.Daily, ScheduledAtMode.Optional, true, true, deliveryFlow, "truck");
        // Passing "picking" means assigning a rider moves the ticket to out_for_delivery only when
        // it is in picking.
        retail = WithRiders(retail, "picking");
        // Same flow and rider setup as retail; only the key, names and "RX-" prefix differ.
        var pharmacy = Bundle("pharmacy_delivery", "توصيل أدوية", "Pharmacy delivery", "RX-", 4, NumeratorResetPolicy.Daily, ScheduledAtMode.Optional, true, true, deliveryFlow, "truck");
        pharmacy = WithRiders(pharmacy, "picking");
        // Numbers never reset and a scheduled time is required, because pre-orders are fulfilled
        // later.
        var preOrder = Bundle("pre_order", "طلب مسبق / تورتة", "Pre-order / cake", "ح-", 4, NumeratorResetPolicy.Never, ScheduledAtMode.Required, true, false,
            Flow("preorder", "الطلبات المسبقة", "Pre-orders", ("new", "جديد", "New"), ("confirmed", "مؤكد", "Confirmed"), ("in_production", "قيد الإنتاج", "In production"), ("ready", "جاهز", "Ready"), ("collected", "تم الاستلام", "Collected")), "calendar");
        // Passes "preorder", the code of the flow built above, so the deposit rule can move new →
        // confirmed in that group.
        preOrder = preOrder with { Rules = new[] { DepositRule(preOrder.Key, "preorder") } };
        // Special orders get a numerator and a flow but no rules, so every status change is
        // manual.
        var special = Bundle("special_order", "طلب نواقص", "Special order", "N-", 4, NumeratorResetPolicy.Never, ScheduledAtMode.Optional, true, false,
            Flow("special_order", "طلبات النواقص", "Special orders", ("requested", "مطلوب", "Requested"), ("ordered", "تم الطلب", "Ordered"), ("arrived", "وصل", "Arrived"), ("collected", "تم الاستلام", "Collected")), "package");
        // Six steps give sortOrders 1–6, collected is terminal with ClosesTicket, and cancelled
        // takes 7.
        var repairFlow = Flow("repair", "الصيانة", "Repair", ("received", "تم الاستلام", "Received"), ("diagnosing", "قيد الفحص", "Diagnosing"), ("awaiting_approval", "بانتظار الموافقة", "Awaiting approval"), ("in_repair", "قيد الصيانة", "In repair"), ("ready", "جاهز", "Ready"), ("collected", "تم التسليم", "Collected"));
        // Adds "returned_unrepaired" at sortOrder 8, closing the ticket, with transitions from
        // each non-terminal state of the group before the change: received, diagnosing,
        // awaiting_approval, in_repair and ready, five in all. The terminal collected and
        // cancelled states get none.
        repairFlow = repairFlow with { States = repairFlow.States.Concat(new[] { new WorkflowBundleStateRow("returned_unrepaired", "أعيد دون إصلاح", "Returned unrepaired", "#6B7280", false, true, 8, StatusMoneyEffect.ClosesTicket) }).ToArray(), Transitions = repairFlow.Transitions.Concat(repairFlow.States.Where(s => !s.IsTerminal).Select(s => (s.Code, "returned_unrepaired"))).ToArray() };
        // Pads repair numbers to 5 digits, e.g. "R-00042".
        var repairIntake = Bundle("repair_intake", "صيانة", "Repair intake", "R-", 5, NumeratorResetPolicy.Never, ScheduledAtMode.Optional, true, false, repairFlow, "wrench");
        // One rule: when a status change puts the ticket into "ready" of the "repair" group, it
        // shows an info message in FireAndForget mode and does not change the ticket.
        repairIntake = repairIntake with
        {
            Rules = new[]
            {
                new WorkflowBundleRuleRow("wf:repair_intake:rule:ready", "الصيانة: تذكير بالاتصال بالعميل", "Repair: remind staff to call the customer", "TicketStatusChanged", StatusCondition("repair", "ready"), 20,
                    new[] { new WorkflowBundleRuleActionRow("ShowMessage", JsonSerializer.Serialize(new Dictionary<string, string> { ["message"] = "الجهاز جاهز؛ اتصل بالعميل", ["type"] = "info" }), 1, "FireAndForget", null) })
            }
        };
        // Laundry and alterations require a scheduled time and have no rules.
        var laundry = Bundle("laundry", "مغسلة / مكوجي", "Laundry / ironing", "L-", 4, NumeratorResetPolicy.Never, ScheduledAtMode.Required, true, false, Flow("laundry", "الغسيل والكي", "Laundry", ("received", "تم الاستلام", "Received"), ("in_process", "قيد التنفيذ", "In process"), ("ready", "جاهز", "Ready"), ("collected", "تم التسليم", "Collected")), "shirt");
        var alteration = Bundle("alteration", "تعديل / ترزي", "Alterations / tailoring", "A-", 4, NumeratorResetPolicy.Never, ScheduledAtMode.Required, true, false, Flow("alteration", "التعديلات", "Alterations", ("received", "تم الاستلام", "Received"), ("in_work", "قيد العمل", "In work"), ("ready", "جاهز", "Ready"), ("collected", "تم التسليم", "Collected")), "scissors");
        // Two-step flow: reserved (1, initial) → collected (2, closes), plus cancelled (3, voids).
        var lFlow = Flow("layaway", "الحجز بعربون", "Layaway", ("reserved", "محجوز", "Reserved"), ("collected", "تم الاستلام", "Collected"));
        // Adds "expired" at sortOrder 4 with VoidsTicket and a reserved → expired transition, so a
        // layaway can end as collected, cancelled or expired.
        lFlow = lFlow with { States = lFlow.States.Concat(new[] { new WorkflowBundleStateRow("expired", "انتهت المهلة", "Expired", "#EF4444", false, true, 4, StatusMoneyEffect.VoidsTicket) }).ToArray(), Transitions = lFlow.Transitions.Concat(new[] { ("reserved", "expired") }).ToArray() };
        var layaway = Bundle("layaway", "حجز بعربون", "Layaway", "LA-", 4, NumeratorResetPolicy.Never, ScheduledAtMode.Required, true, false, lFlow, "package");
        // Passing no group gives a deposit rule that only tags the ticket, since the layaway flow
        // has no "confirmed" state.
        layaway = layaway with { Rules = new[] { DepositRule(layaway.Key, null) } };
        // Starts from a standard pickup bundle, then swaps in a single-state platform entity type,
        // makes the ticket type require it, and forces POS entry even though customer is true,
        // which `Bundle` would map to Customers entry. Each property rebuilds the same base with
        // the same arguments, so its other values match the outer bundle.
        var aggregator = Bundle("aggregator", "طلبات المنصات", "Aggregator orders", "T-", 4, NumeratorResetPolicy.Daily, ScheduledAtMode.Optional, true, false, pickupFlow, "shopping-bag") with
        {
            EntityTypes = new[] { new WorkflowBundleEntityTypeRow("wf:aggregator:entity:platform", "منصة", "Platform", "Available", "[{\"name\":\"Available\",\"color\":\"#22C55E\",\"icon\":\"\",\"sortOrder\":1}]") },
            TicketType = Bundle("aggregator", "طلبات المنصات", "Aggregator orders", "T-", 4, NumeratorResetPolicy.Daily, ScheduledAtMode.Optional, true, false, pickupFlow, "shopping-bag").TicketType with { RequiredEntityTypeKeys = new[] { "wf:aggregator:entity:platform" } },
            Department = Bundle("aggregator", "طلبات المنصات", "Aggregator orders", "T-", 4, NumeratorResetPolicy.Daily, ScheduledAtMode.Optional, true, false, pickupFlow, "shopping-bag").Department with { EntryMode = Alnerio.Domain.Settings.Enums.DepartmentEntryMode.Pos },
            Rules = PickupRules(Bundle("aggregator", "طلبات المنصات", "Aggregator orders", "T-", 4, NumeratorResetPolicy.Daily, ScheduledAtMode.Optional, true, false, pickupFlow, "shopping-bag"), pickupFlow.Code),
        };

        // Reuses Delivery's own status group, with code "delivery", instead of a shared flow. Its
        // rules therefore keep matching that group code.
        var deliveryRiders = Bundle("delivery_riders", "التوصيل عبر المندوبين", "Delivery with riders", "DR-", 4, NumeratorResetPolicy.Daily, ScheduledAtMode.Optional, true, true, Delivery.StatusGroup!, "truck");
        // Copies Delivery's rules and renames their keys. For example
        // "wf:delivery:rule:kitchen-ready" becomes "wf:delivery_riders:rule:kitchen-ready" and
        // "wf:delivery:print-out" becomes "wf:delivery_riders:print-out", so they don't collide
        // with the originals.
        deliveryRiders = deliveryRiders with
        {
            Rules = Delivery.Rules.Select(r => r with
            {
                BootstrapKey = r.BootstrapKey.Replace("wf:delivery:", "wf:delivery_riders:", StringComparison.Ordinal),
                NameAr = "مندوبو التوصيل: " + r.NameAr,
                NameEn = "Riders: " + r.NameEn
            }).ToArray()
        };
        // Delivery's group has no picking step, so assigning a rider starts the move to
        // out_for_delivery from "ready". This leaves 2 copied rules plus 4 rider rules.
        deliveryRiders = WithRiders(deliveryRiders, "ready");

        // This order sets the order in `All` after the four fixed bundles.
        return new[] { counter, phone, retail, pharmacy, preOrder, special, repairIntake, laundry, alteration, layaway, aggregator, deliveryRiders };
    }

    /// <summary>
    /// Every generated bundle gets the same "#0ea5e9" color, no entity types or screen, and no
    /// rules. The numerator is named with the Arabic name. The customer and address flags pass to
    /// the ticket type, and customer also selects Customers or Pos entry for the department.
    /// </summary>
    private static WorkflowBundleDefinition Bundle(string key, string ar, string en, string prefix, int pad, NumeratorResetPolicy reset, ScheduledAtMode scheduled, bool customer, bool address, WorkflowBundleStatusGroupRow flow, string icon) => new(key, ar, en, System.Array.Empty<WorkflowBundleEntityTypeRow>(), null, false, new WorkflowBundleNumeratorRow("wf:" + key + ":numerator", ar, prefix, pad, reset),
        new WorkflowBundleTicketTypeRow("wf:" + key + ":type", key, ar, en, "#0ea5e9", icon, scheduled, customer, address), new WorkflowBundleDepartmentRow("wf:" + key + ":dept", ar, en, "#0ea5e9", icon, customer ? DepartmentEntryMode.Customers : DepartmentEntryMode.Pos), flow, System.Array.Empty<WorkflowBundleRuleRow>());

    /// <summary>
    /// Each step tuple is (code, Arabic name, English name), in flow order.
    /// </summary>
    private static WorkflowBundleStatusGroupRow Flow(string code, string ar, string en, params (string c, string a, string e)[] steps)
    {
        // Each step gets its position as sortOrder. The first step is the initial state, and the
        // last is terminal with a ClosesTicket money effect. For example, 4 steps give sortOrders 1 to 4,
        // and step 4 is terminal.
        var states = steps.Select((s, i) => new WorkflowBundleStateRow(s.c, s.a, s.e, i == steps.Length - 1 ? "#6B7280" : "#0EA5E9", i == 0, i == steps.Length - 1, i + 1, i == steps.Length - 1 ? StatusMoneyEffect.ClosesTicket : StatusMoneyEffect.None)).ToList();
        // "cancelled" always comes after the steps. With 4 steps it gets sortOrder 5 and the
        // VoidsTicket money effect.
        states.Add(new WorkflowBundleStateRow("cancelled", "ملغى", "Cancelled", "#EF4444", false, true, steps.Length + 1, StatusMoneyEffect.VoidsTicket));
        // Chains neighbouring steps: 4 steps a,b,c,d give a→b, b→c, c→d.
        var transitions = steps.Zip(steps.Skip(1), (a, b) => (a.c, b.c)).ToList();
        // Adds cancel from every step except the last, which is terminal: for 4 steps that is
        // three cancel transitions, six transitions in total.
        transitions.AddRange(steps.Take(steps.Length - 1).Select(s => (s.c, "cancelled")));
        // Keys the group by code alone, so bundles passed the same flow carry the same group key.
        return new WorkflowBundleStatusGroupRow("wf:shared:" + code + ":statuses", code, ar, en, 10, states, transitions);
    }

    /// <summary>
    /// Returns two rules. Orders being sent moves the ticket to preparing, but only from new.
    /// Kitchen-ready moves it to ready from new or preparing.
    /// </summary>
    private static IReadOnlyList<WorkflowBundleRuleRow> PickupRules(WorkflowBundleDefinition bundle, string group) =>
        new[] { MoveRule(bundle, "sent", "OrdersSent", group, "preparing", "new"), MoveRule(bundle, "ready", "TicketKitchenReady", group, "ready", "new,preparing") };

    /// <summary>
    /// Builds a ChangeTicketState action with sort 1. onlyFromCodes is a comma-separated list of
    /// allowed source states, and forwardOnly is sent as the string "true".
    /// </summary>
    private static WorkflowBundleRuleActionRow MoveAction(string group, string state, string from) =>
        new("ChangeTicketState", JsonSerializer.Serialize(new Dictionary<string, string> { ["groupCode"] = group, ["stateCode"] = state, ["onlyFromCodes"] = from, ["forwardOnly"] = "true" }), 1);

    /// <summary>
    /// The key ends in the suffix. "sent" selects the prepare wording, and any other suffix gets
    /// the kitchen-ready wording. The empty "and" condition means the event type alone triggers the
    /// rule.
    /// </summary>
    private static WorkflowBundleRuleRow MoveRule(WorkflowBundleDefinition bundle, string suffix, string eventType, string group, string state, string from) => new(
        "wf:" + bundle.Key + ":rule:" + suffix, bundle.NameAr + (suffix == "sent" ? ": التحضير عند إرسال الطلب" : ": جاهز عند انتهاء المطبخ"),
        bundle.NameEn + (suffix == "sent" ? ": prepare when orders are sent" : ": ready when the kitchen is done"), eventType, """{"type":"and","children":[]}""", 20,
        new[] { MoveAction(group, state, from) });

    private static string StatusCondition(string group, string state) =>
        JsonSerializer.Serialize(new
        {
            type = "and",
            children = new[]
            {
                new { type = "compare", field = "status.groupCode", @operator = "eq", value = group },
                new { type = "compare", field = "status.code", @operator = "eq", value = state }
            }
        });

    /// <summary>
    /// Fires on PaymentAdded only when some amount is paid and a balance remains, so a full payment
    /// does not count as a deposit.
    /// </summary>
    private static WorkflowBundleRuleRow DepositRule(string key, string? group = null)
    {
        var actions = new List<WorkflowBundleRuleActionRow>();
        // With a group, the first action moves new → confirmed, so a deposit confirms a pre-order.
        if (group != null) actions.Add(MoveAction(group, "confirmed", "new"));
        // The tag action is always added, with sort 2, after any move action.
        actions.Add(new WorkflowBundleRuleActionRow("SetTag", """{"tagName":"عربون","tagValue":"نعم"}""", 2));
        // The Arabic and English names are chosen by whether a group was given, not by the key.
        return new WorkflowBundleRuleRow(
            "wf:" + key + ":rule:deposit", group == null ? "الحجز: تسجيل العربون" : "الطلبات المسبقة: تسجيل العربون", group == null ? "Layaway: record deposit" : "Pre-orders: record deposit",
            "PaymentAdded", """{"type":"and","children":[{"type":"compare","field":"ticket.totalPaid","operator":"gt","value":0},{"type":"compare","field":"ticket.remainingBalance","operator":"gt","value":0}]}""", 20,
            actions);
    }

    // Rider state changes select the entity type by name; WithRiderTypeName retargets the
    // rule when a differently-named rider type is installed.
    internal static WorkflowBundleRuleActionRow RiderState(string typeName, string state, int sort) =>
        new("UpdateEntityState", RiderStateParameters(typeName, state), sort);

    /// <summary>
    /// `WithRiderTypeName` compares this output as text, so the keys and their order here set what
    /// it can match.
    /// </summary>
    internal static string RiderStateParameters(string typeName, string state) =>
        JsonSerializer.Serialize(new Dictionary<string, string> { ["entityType"] = typeName, ["newState"] = state });

    /// <summary>Condition on the linked entity's type name.</summary>
    internal static string RiderCondition(string typeName) =>
        JsonSerializer.Serialize(new
        {
            type = "and",
            children = new[]
            {
                new { type = "compare", field = "entity.typeName", @operator = "eq", value = typeName }
            }
        });

    /// <summary>
    /// Default Arabic rider type name; `WithRiderTypeName` leaves rules unchanged for it and for
    /// "Rider".
    /// </summary>
    internal const string RiderTypeNameAr = "مندوب التوصيل";
    internal const string LegacyRiderTypeNameAr = "طيار";
    /// <summary>
    /// Key of the rider entity type that `WithRiders` installs.
    /// </summary>
    internal const string RiderTypeKey = "wf:shared:entity:rider";

    /// <summary>
    /// Builds the Arabic-named parameters that `WithRiderTypeName` looks for before swapping in a
    /// new name.
    /// </summary>
    internal static string CanonicalRiderStateParameters(string state) => RiderStateParameters(RiderTypeNameAr, state);

    /// <summary>Ships the rules under the merchant's rider type name: name and condition move
    /// together so nothing goes silently inert. The default names keep the shipped rules unchanged.</summary>
    internal static WorkflowBundleRuleRow WithRiderTypeName(WorkflowBundleRuleRow row, string typeNameAr)
    {
        // Default names need no rewrite, so the same row instance is returned.
        if (typeNameAr == RiderTypeNameAr || typeNameAr == "Rider") return row;
        return row with
        {
            NameAr = row.ConditionsJson == RiderCondition(RiderTypeNameAr)
                ? row.NameAr.Replace("(مندوب التوصيل)", "(" + typeNameAr + ")", StringComparison.Ordinal)
                : row.NameAr,
            ConditionsJson = row.ConditionsJson == RiderCondition(RiderTypeNameAr)
                ? RiderCondition(typeNameAr) : row.ConditionsJson,
            Actions = row.Actions.Select(a => a with
            {
                ParametersJson = a.ParametersJson == CanonicalRiderStateParameters("Busy")
                    ? RiderStateParameters(typeNameAr, "Busy")
                    : a.ParametersJson == CanonicalRiderStateParameters("Available")
                        ? RiderStateParameters(typeNameAr, "Available") : a.ParametersJson
            }).ToList()
        };
    }

    /// <summary>
    /// Replaces the entity types with one rider type (Available, Busy, Off) and adds four rules.
    /// Two link rules, keyed "rider-linked-ar" and "rider-linked-en", each check one rider type
    /// name, move the ticket to out_for_delivery from the `ready` state and set the rider Busy. Two
    /// free rules set both named rider types Available when the ticket is delivered or cancelled.
    /// </summary>
    private static WorkflowBundleDefinition WithRiders(WorkflowBundleDefinition bundle, string ready)
    {
        // Needs a bundle with a status group; the `!` gives no fallback.
        var group = bundle.StatusGroup!.Code;
        return bundle with
        {
            EntityTypes = new[] { new WorkflowBundleEntityTypeRow(RiderTypeKey, RiderTypeNameAr, "Rider", "Available", "[{\"name\":\"Available\",\"color\":\"#22C55E\",\"icon\":\"\",\"sortOrder\":1},{\"name\":\"Busy\",\"color\":\"#EF4444\",\"icon\":\"\",\"sortOrder\":2},{\"name\":\"Off\",\"color\":\"#9CA3AF\",\"icon\":\"\",\"sortOrder\":3}]") },
            Rules = bundle.Rules.Concat(new[] { ("ar", RiderTypeNameAr), ("en", "Rider") }.Select(rider =>
                new WorkflowBundleRuleRow("wf:" + bundle.Key + ":rule:rider-linked-" + rider.Item1, bundle.NameAr + ": إسناد مندوب التوصيل (" + rider.Item2 + ")", bundle.NameEn + ": assign rider (" + rider.Item2 + ")", "TicketEntityLinked", RiderCondition(rider.Item2), 30,
                    new[] { MoveAction(group, "out_for_delivery", ready), RiderState(rider.Item2, "Busy", 2) })).Concat(
            new[] { "delivered", "cancelled" }.Select(state =>
                new WorkflowBundleRuleRow("wf:" + bundle.Key + ":rule:free-" + state, bundle.NameAr + ": إتاحة مندوب التوصيل عند " + (state == "delivered" ? "التسليم" : "الإلغاء"), bundle.NameEn + ": free rider (" + state + ")", "TicketStatusChanged", StatusCondition(group, state), 31,
                    new[] { RiderState(RiderTypeNameAr, "Available", 1), RiderState("Rider", "Available", 2) })))).ToList()
        };
    }

    /// <summary>
    /// State codes of the Delivery status group, used to build the JSON of the Delivery rules.
    /// </summary>
    public static class DeliveryStates
    {
        public const string GroupCode = "delivery";
        public const string New = "new";
        public const string Ready = "ready";
        public const string OutForDelivery = "out_for_delivery";
        public const string Delivered = "delivered";
        public const string Cancelled = "cancelled";
    }

    /// <summary>
    /// Expression-bodied, so each read builds a new row; Delivery keeps the instance it read at
    /// initialization. The rule fires when a ticket enters out_for_delivery in the "delivery" group
    /// and prints the customer receipt in Transactional mode.
    /// </summary>
    public static WorkflowBundleRuleRow DeliveryPrintOutRule => new(
        "wf:delivery:print-out", "طباعة الفاتورة عند الخروج للتوصيل", "Print the receipt when the order goes out",
        "TicketStatusChanged", $$"""{"type":"and","children":[{"type":"compare","field":"status.groupCode","operator":"eq","value":"{{DeliveryStates.GroupCode}}"},{"type":"compare","field":"status.code","operator":"eq","value":"{{DeliveryStates.OutForDelivery}}"}]}""", 21,
        new[] { new WorkflowBundleRuleActionRow("ExecutePrintDocument", "{}", 1, "Transactional", "customer-receipt") },
        true, true);
}
