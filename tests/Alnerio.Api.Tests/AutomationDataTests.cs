/*
 * Runs end-to-end scenarios over HTTP against one API host shared by all tests of the class
 * through an xUnit class fixture. Host builds one shop on first use and caches it, so every test
 * sells, imports and notifies within the same tenant and data piles up across tests. For that
 * reason the assertions filter by fresh ids, by specific message texts or by changes relative to a
 * count read just before. SellAsync, PayAndCloseAsync and StockItemAsync build state only through
 * public endpoints. EventuallyAsync polls for effects that land after the request returns, and
 * background workers are driven directly through Worker<T>() and RunOnceAsync instead of waiting
 * for their schedule.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Alnerio.Api.Workers;
using Alnerio.Infrastructure.Workers;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using UsageCollector;

namespace Alnerio.Api.Tests;

/// <summary>
/// Automation rules, ticket status groups, entities and floor screens, the spreadsheet import, the
/// exports, notifications and usage telemetry, over HTTP against one started server whose
/// <c>Telemetry:Endpoint</c> is the usage-collector stand-in on 127.0.0.1. Sales go through the POS
/// endpoints of one shop (owner, two products, an open shift).
/// </summary>
public sealed class AutomationDataTests(AutomationDataTests.Host host) : IClassFixture<AutomationDataTests.Host>
{
    /// <summary>
    /// Ids of the shared fixture data. Owner is the already authenticated client used for every
    /// call.
    /// </summary>
    public sealed record Shop(HttpClient Owner, Guid BranchId, Guid CategoryId, Guid Coffee, Guid Tea, Guid ShiftId);

    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Holds the setup task rather than its result, so the first caller starts OpenShopAsync
        /// and every later caller awaits that same task. Setup therefore runs once per fixture.
        /// </summary>
        private Task<Shop>? _shop;

        /// <summary>
        /// The constructor body runs after the property initializers, so Api and Collector both
        /// exist here. The API's telemetry endpoint setting is pointed at the collector's URL.
        /// </summary>
        public Host() => Api.Settings["Telemetry:Endpoint"] = Collector.Url;

        public ApiHost Api { get; } = new();
        /// <summary>
        /// Each fixture gets its own temporary folder, named with a Guid in "N" format (32 hex
        /// digits, no hyphens), so parallel fixtures never share files. Dispose removes the folder.
        /// </summary>
        public Collector Collector { get; } = new(Path.Combine(Path.GetTempPath(), "alnerio-collector-" + Guid.NewGuid().ToString("N")));

        public Task<Shop> ShopAsync() => _shop ??= OpenShopAsync();

        /// <summary>
        /// Uses the first branch the catalog returns. It creates one category and two products
        /// priced 25 and 15 EGP, then opens a shift on that branch with an opening balance of 100,
        /// which the POS sales of every test run under.
        /// </summary>
        private async Task<Shop> OpenShopAsync()
        {
            var owner = await Api.OwnerAsync();
            var branchId = (await Data(owner.GetAsync("/api/catalog/branches")))[0].GetProperty("id").GetGuid();
            var categoryId = Id(await Data(owner.PostAsJsonAsync("/api/catalog/categories",
                new { nameAr = "مشروبات", nameEn = "Drinks", parentCategoryId = (Guid?)null, sortOrder = 1 })));
            // This local function captures owner and categoryId, so both products land in the
            // Drinks category. productType 0 and the empty etaItemCode are sent exactly as given.
            async Task<Guid> Product(string nameAr, string nameEn, decimal price, string barcode) => Id(await Data(owner.PostAsJsonAsync(
                "/api/catalog/products", new { nameAr, nameEn, productType = 0, price, currency = "EGP", categoryId, barcode, etaItemCode = "" })));
            var coffee = await Product("قهوة", "Coffee", 25, "1001");
            var tea = await Product("شاي", "Tea", 15, "1002");
            var shiftId = Id(await Data(owner.PostAsJsonAsync("/api/shifts", new { branchId, openingBalance = 100 })));
            return new Shop(owner, branchId, categoryId, coffee, tea, shiftId);
        }

        /// <summary>
        /// Finds the running instance of T among the registered hosted services. Single throws when
        /// T is not registered or is registered more than once.
        /// </summary>
        public T Worker<T>() => Api.Services.GetServices<IHostedService>().OfType<T>().Single();

        /// <summary>
        /// The API is disposed first, then the collector. The collector's folder is deleted only
        /// after the collector is disposed.
        /// </summary>
        public void Dispose()
        {
            Api.Dispose();
            Collector.Dispose();
            Directory.Delete(Collector.Folder, recursive: true);
        }
    }

    /// <summary>
    /// Chains the HTTP task into ApiHost.DataAsync without awaiting twice. If the request itself
    /// failed, r.Result rethrows and the returned task faults with an AggregateException around the
    /// HTTP error.
    /// </summary>
    private static Task<JsonElement> Data(Task<HttpResponseMessage> response) => response.ContinueWith(r => ApiHost.DataAsync(r.Result)).Unwrap();

    /// <summary>
    /// Throws when the element has no "id" property or that property is not a Guid.
    /// </summary>
    private static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();

    /// <summary>A new ticket with the given lines, read back after the rules ran.</summary>
    private static async Task<JsonElement> SellAsync(Shop shop, params (Guid Product, int Quantity)[] lines)
    {
        var ticketId = Id(await Data(shop.Owner.PostAsJsonAsync("/api/pos/tickets", new { branchId = shop.BranchId })));
        foreach (var (product, quantity) in lines)
            await Data(shop.Owner.PostAsJsonAsync($"/api/pos/tickets/{ticketId}/orders", new { productId = product, quantity }));
        return await Data(shop.Owner.GetAsync($"/api/pos/tickets/{ticketId}"));
    }

    private static async Task<JsonElement> PayAndCloseAsync(Shop shop, Guid ticketId)
    {
        // Pays exactly the remaining balance, so the ticket is fully paid when close is called.
        var due = (await Data(shop.Owner.GetAsync($"/api/pos/tickets/{ticketId}"))).GetProperty("remainingBalance").GetDecimal();
        // The payment method is looked up by its name "Cash". First throws if no method has that
        // name.
        var cash = (await Data(shop.Owner.GetAsync("/api/settings/payment-methods"))).EnumerateArray().First(m => m.GetProperty("name").GetString() == "Cash");
        await Data(shop.Owner.PostAsJsonAsync($"/api/pos/tickets/{ticketId}/payments",
            new { paymentMethodId = Id(cash).ToString(), paymentMethodName = "Cash", amount = due, currency = "EGP" }));
        return await Data(shop.Owner.PostAsync($"/api/pos/tickets/{ticketId}/close", null));
    }

    /// <summary>A stock item at the branch holding <paramref name="quantity"/> pieces, with the given reorder point.</summary>
    private static async Task<Guid> StockItemAsync(Shop shop, string nameEn, decimal quantity, decimal reorderPoint)
    {
        // The first unit flagged as base unit serves both as the item's base unit and as the unit
        // of the receipt below.
        var pieces = (await Data(shop.Owner.GetAsync("/api/inventory/uoms"))).EnumerateArray().First(u => u.GetProperty("isBaseUnit").GetBoolean());
        var itemId = Id(await Data(shop.Owner.PostAsJsonAsync("/api/inventory/items", new
        {
            nameAr = nameEn, nameEn, description = "", categoryId = (Guid?)null, trackingMode = "Basic", itemType = "Stocked",
            baseUomId = Id(pieces), sku = (string?)null, barcode = (string?)null, allowNegativeStock = false, branchId = shop.BranchId,
            minStockLevel = 0, maxStockLevel = 0, reorderPoint,
        })));
        // Receives the whole quantity at cost 2 per unit. Starting stock therefore equals
        // quantity, and the caller can place it above or below reorderPoint.
        await Data(shop.Owner.PostAsJsonAsync($"/api/inventory/items/{itemId}/receive", new
        {
            branchId = shop.BranchId, quantity, uomId = Id(pieces), costPerUnit = 2, batchNumber = "", expiryDate = (DateTime?)null, reference = "delivery",
        }));
        return itemId;
    }

    /// <summary>
    /// Reads once per iteration and returns as soon as done is true. Otherwise it sleeps 200 ms and
    /// tries again. At i == 50 it returns the last value even if done is still false, so after 51
    /// reads and 50 pauses (about 10 seconds) the caller's assertion fails on the observed value
    /// instead of hanging.
    /// </summary>
    private static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var value = await read();
            if (done(value) || i == 50) return value;
            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task A_rule_on_added_lines_runs_its_two_actions_only_when_its_condition_matches_and_while_enabled()
    {
        var shop = await host.ShopAsync();
        var owner = shop.Owner;
        // The rule fires on each added line whose quantity is 2 or more. Its first action sets a
        // tag transactionally; its second shows a message in FireAndForget mode and can finish
        // after the request returns.
        var ruleId = Id(await Data(owner.PostAsJsonAsync("/api/automation/rules", new
        {
            name = "Bulk line", eventType = "OrderLineAdded", sortOrder = 10,
            conditionsJson = """{"type":"compare","field":"orderLine.quantity","operator":"gte","value":2}""",
            actions = new[]
            {
                new { actionType = "SetTag", parametersJson = """{"tagName":"bulk","tagValue":"yes"}""", sortOrder = 1, executionMode = "Transactional" },
                new { actionType = "ShowMessage", parametersJson = """{"message":"Bulk order","severity":"warning"}""", sortOrder = 2, executionMode = "FireAndForget" },
            },
        })));
        static string[] Tags(JsonElement ticket) => ticket.GetProperty("tags").EnumerateArray().Select(t => $"{t.GetProperty("name")}={t.GetProperty("value")}").ToArray();
        // Flattens this rule's execution log into "actionType:status" strings. Sorting them makes
        // the comparison independent of the order the log returns.
        async Task<string[]> Logged() => (await Data(owner.GetAsync($"/api/automation/executions?ruleId={ruleId}"))).GetProperty("items").EnumerateArray()
            .SelectMany(e => e.GetProperty("actions").EnumerateArray().Select(a => $"{a.GetProperty("actionType")}:{a.GetProperty("status")}")).Order().ToArray();
        // Counts only notifications carrying this rule's message, since the shared tenant also
        // holds notifications from other tests.
        async Task<int> Messages() => (await Data(owner.GetAsync("/api/notifications/?pageSize=100"))).GetProperty("items").EnumerateArray()
            .Count(n => n.GetProperty("message").GetString() == "Bulk order");

        // A single line of quantity 1 stays below the threshold, so no tag is set.
        Assert.Empty(Tags(await SellAsync(shop, (shop.Tea, 1))));
        // Tea 1 does not match but Coffee 2 does, so exactly one bulk tag appears. Both of the
        // rule's actions are then logged once, and the fire-and-forget message is polled for.
        Assert.Equal(["bulk=yes"], Tags(await SellAsync(shop, (shop.Tea, 1), (shop.Coffee, 2))));
        Assert.Equal(["SetTag:Success", "ShowMessage:Success"], await EventuallyAsync(Logged, l => l.Length == 2));
        Assert.Equal(1, await EventuallyAsync(Messages, n => n == 1));
        var showMessage = (await Data(owner.GetAsync("/api/automation/metadata"))).GetProperty("actionTypes").EnumerateArray().Single(a => a.GetProperty("actionType").GetString() == "ShowMessage");
        Assert.Equal("String", showMessage.GetProperty("parameters").EnumerateArray().Single(p => p.GetProperty("parameterName").GetString() == "severity").GetProperty("parameterType").GetString());

        // After the rule is disabled, a quantity of 3 would match, yet no tag, log entry or
        // message is added. The counts are read right away and compared with the 2 and 1 seen
        // before.
        await Data(owner.PostAsJsonAsync($"/api/automation/rules/{ruleId}/toggle", new { isEnabled = false }));
        Assert.Empty(Tags(await SellAsync(shop, (shop.Coffee, 3))));
        Assert.Equal(2, (await Logged()).Length);
        Assert.Equal(1, await Messages());

        foreach (var (quantity, outcome) in new[] { ("3", "Match"), ("1", "NoMatch") })
        {
            // The simulation takes the fact as a string. "3" passes gte 2, giving Match with the
            // action selected. "1" gives NoMatch with the action not selected.
            var simulated = await Data(owner.PostAsJsonAsync("/api/automation/simulate", new
            {
                eventType = "OrderLineAdded", isEnabled = true, facts = new Dictionary<string, string> { ["orderLine.quantity"] = quantity },
                conditionsJson = """{"type":"compare","field":"orderLine.quantity","operator":"gte","value":2}""",
                actions = new[] { new { actionType = "SetTag", parametersJson = """{"tagName":"bulk","tagValue":"yes"}""", sortOrder = 1, executionMode = "Transactional", continueOnError = true } },
            }));
            Assert.Equal((outcome, outcome == "Match"), (simulated.GetProperty("outcome").GetString(), simulated.GetProperty("actions")[0].GetProperty("selected").GetBoolean()));
        }

        // The built-in rule is found by its bootstrapKey, not its name, because its name is about
        // to change. Its name and conditions are captured before the edit so the restore-default
        // result can be compared with them.
        var print = (await Data(owner.GetAsync("/api/automation/rules"))).EnumerateArray().Single(r => r.GetProperty("bootstrapKey").GetString() == "sys:print-receipt-close");
        await Data(owner.PutAsJsonAsync($"/api/automation/rules/{Id(print)}", new
        {
            name = "My print", eventType = "TicketStateChanged", conditionsJson = """{"type":"true"}""", sortOrder = 2, isEnabled = true,
            actions = new[] { new { actionType = "Print", parametersJson = "{}", sortOrder = 1, executionMode = "Transactional" } },
        }));
        var restored = await Data(owner.PostAsync($"/api/automation/rules/{Id(print)}/restore-default", null));
        Assert.Equal((print.GetProperty("name").GetString(), print.GetProperty("conditionsJson").GetString()),
            (restored.GetProperty("name").GetString(), restored.GetProperty("conditionsJson").GetString()));
    }

    [Fact]
    public async Task A_status_group_moves_tickets_along_its_transitions_and_the_board_shows_them_by_status()
    {
        var shop = await host.ShopAsync();
        var owner = shop.Owner;
        var ticketTypeId = (await SellAsync(shop)).GetProperty("ticketTypeId").GetGuid();
        // Stays null while the group is created, so every state goes out with a null
        // statusStateId. After creation it maps codes to the ids the server assigned, and the
        // later PUT through Group() refers to the existing states by those ids.
        Dictionary<string, Guid>? stateIds = null;
        object State(string code, int order, bool initial = false, bool terminal = false) => new
        {
            statusStateId = stateIds?[code], code, nameAr = code, nameEn = code, color = "#123456", isInitial = initial, isTerminal = terminal, isActive = true, sortOrder = order,
        };
        // States form a straight line: new, then cooking, then done, with "new" initial and "done"
        // terminal. No transition leads from new directly to done.
        object Group(string nameEn) => new
        {
            code = "prep", nameAr = "تحضير", nameEn, sortOrder = 1, isActive = true, ticketTypeIds = new[] { ticketTypeId },
            states = new[] { State("new", 1, initial: true), State("cooking", 2), State("done", 3, terminal: true) },
            transitions = new[] { new { fromCode = "new", toCode = "cooking" }, new { fromCode = "cooking", toCode = "done" } },
        };
        var group = await Data(owner.PostAsJsonAsync("/api/automation/status-groups", Group("Preparation")));
        var groupId = Id(group);
        stateIds = group.GetProperty("states").EnumerateArray().ToDictionary(s => s.GetProperty("code").GetString()!, Id);
        // Sets a tag whenever a ticket's status in the group with code "prep" becomes cooking.
        await Data(owner.PostAsJsonAsync("/api/automation/rules", new
        {
            name = "Cooking tag", eventType = "TicketStatusChanged", sortOrder = 10, conditionsJson = """{"type":"ticketStatus","groupCode":"prep","operator":"eq","value":"cooking"}""",
            actions = new[] { new { actionType = "SetTag", parametersJson = """{"tagName":"prep","tagValue":"cooking"}""", sortOrder = 1, executionMode = "Transactional" } },
        }));

        var first = Id(await SellAsync(shop, (shop.Tea, 1)));
        var second = Id(await SellAsync(shop, (shop.Coffee, 1)));
        Task<HttpResponseMessage> Move(Guid ticket, string to) =>
            owner.PostAsJsonAsync($"/api/pos/tickets/{ticket}/status", new { statusGroupId = groupId, statusStateId = stateIds[to] });
        // The first ticket walks both allowed steps, and each response reports the state reached.
        Assert.Equal("cooking", (await Data(Move(first, "cooking"))).GetProperty("current").GetProperty("stateCode").GetString());
        Assert.Equal("done", (await Data(Move(first, "done"))).GetProperty("current").GetProperty("stateCode").GetString());
        // The second ticket is still at "new", and no transition leads from new straight to done,
        // so the move is refused with this error code.
        Assert.Equal("TICKET_STATUS_TRANSITION_NOT_ALLOWED", await ApiHost.ErrorCodeAsync(await Move(second, "done")));
        Assert.Contains((await Data(owner.GetAsync($"/api/pos/tickets/{first}"))).GetProperty("tags").EnumerateArray(), t => t.GetProperty("value").GetString() == "cooking");
        // Renaming resends the same states and transitions under their existing ids and returns
        // the new name.
        Assert.Equal("Prep", (await Data(owner.PutAsJsonAsync($"/api/automation/status-groups/{groupId}", Group("Prep")))).GetProperty("nameEn").GetString());

        // The board returns one column per state. Here they are keyed by state code and hold the
        // ticket ids in each column.
        var board = await Data(owner.GetAsync($"/api/pos/ticket-status-board?groupId={groupId}"));
        var columns = board.GetProperty("columns").EnumerateArray().ToDictionary(
            c => c.GetProperty("state").GetProperty("code").GetString()!,
            c => c.GetProperty("tickets").EnumerateArray().Select(t => Id(t.GetProperty("ticket"))).ToList());
        Assert.Contains(first, columns["done"]);
        Assert.Contains(second, columns["new"]);
        Assert.DoesNotContain(second, columns["done"]);
    }

    [Fact]
    public async Task Tables_on_a_floor_screen_with_a_background_change_state_when_linked_to_a_ticket()
    {
        var shop = await host.ShopAsync();
        var owner = shop.Owner;
        var typeId = Id(await Data(owner.PostAsJsonAsync("/api/entities/types", new { nameAr = "طاولات", nameEn = "Tables", defaultState = "Available" })));
        // A second request adds the Available and Occupied state list to the type; the create call
        // above sends only the name and the default state.
        await Data(owner.PutAsJsonAsync($"/api/entities/types/{typeId}", new
        {
            nameAr = "طاولات", nameEn = "Tables", defaultState = "Available", customFieldsJson = "[]",
            statesJson = """[{"name":"Available","color":"#22C55E","sortOrder":1},{"name":"Occupied","color":"#EF4444","sortOrder":2}]""",
        }));
        var window = Id(await Data(owner.PostAsJsonAsync("/api/entities/instances", new { entityTypeId = typeId, name = "Window" })));
        var door = Id(await Data(owner.PostAsJsonAsync("/api/entities/instances", new { entityTypeId = typeId, name = "Door" })));

        // A custom layout screen on an 800 by 600 canvas holds both instances, and the next
        // request places them. The door's displayText is sent as null.
        var screenId = Id(await Data(owner.PostAsJsonAsync("/api/entity-screens/", new
        {
            name = "Hall", entityTypeId = typeId, sortOrder = 1, iconName = "table", screenType = "CustomLayout", backgroundImageData = (string?)null,
            canvasWidth = 800, canvasHeight = 600, entityInstanceIds = new[] { window, door },
        })));
        (await owner.PutAsJsonAsync($"/api/entity-screens/{screenId}/items", new
        {
            items = new[]
            {
                new { entityInstanceId = window, sortOrder = 1, x = 10.0, y = 20.0, width = 100.0, height = 80.0, borderRadius = 8, displayText = (string?)"W1" },
                new { entityInstanceId = door, sortOrder = 2, x = 300.0, y = 20.0, width = 100.0, height = 80.0, borderRadius = 8, displayText = (string?)null },
            },
        })).EnsureSuccessStatusCode();
        var items = await Data(owner.GetAsync($"/api/entity-screens/{screenId}/items"));
        // The comparison is by position, so the items must come back in sortOrder, window first.
        // The door's text must stay null.
        Assert.Equal([(window, 10.0, "W1"), (door, 300.0, (string?)null)], items.EnumerateArray()
            .Select(i => (i.GetProperty("entityInstanceId").GetGuid(), i.GetProperty("x").GetDouble(), i.GetProperty("displayText").GetString())).ToArray());

        // Fixed bytes are uploaded as a base64 data URL. The GET must return them unchanged as raw
        // bytes with the image/png content type.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
        await Data(owner.PutAsJsonAsync($"/api/entity-screens/{screenId}/background", new { imageData = "data:image/png;base64," + Convert.ToBase64String(png) }));
        var background = await owner.GetAsync($"/api/entity-screens/{screenId}/background");
        Assert.Equal("image/png", background.Content.Headers.ContentType?.MediaType);
        Assert.Equal(png, await background.Content.ReadAsByteArrayAsync());
        Assert.True((await Data(owner.GetAsync("/api/entity-screens/"))).EnumerateArray().Single(s => Id(s) == screenId).GetProperty("hasBackgroundImage").GetBoolean());

        // Maps each instance id of the type to its current state name.
        async Task<Dictionary<Guid, string>> States() => (await Data(owner.GetAsync($"/api/entities/types/{typeId}/instances")))
            .EnumerateArray().ToDictionary(Id, i => i.GetProperty("currentState").GetString()!);
        var ticketId = Id(await SellAsync(shop));
        // After the window is linked to the ticket and a line is added, the window is polled until
        // it reads Occupied. The door, which is not linked, must still read Available.
        await Data(owner.PostAsJsonAsync($"/api/pos/tickets/{ticketId}/entities", new { entityId = window, entityTypeName = "Tables", entityName = "Window" }));
        await Data(owner.PostAsJsonAsync($"/api/pos/tickets/{ticketId}/orders", new { productId = shop.Coffee, quantity = 1 }));
        Assert.Equal(("Occupied", "Available"), await EventuallyAsync(async () => { var s = await States(); return (s[window], s[door]); }, s => s.Item1 == "Occupied"));

        // Paying and closing the ticket returns the window to Available, again by polling.
        await PayAndCloseAsync(shop, ticketId);
        Assert.Equal("Available", (await EventuallyAsync(States, s => s[window] == "Available"))[window]);

        // A type stored under another tenant is not found by its id.
        var rooms = Id(await Data(owner.PostAsJsonAsync("/api/entities/types", new { nameAr = "غرف", nameEn = "Rooms", defaultState = "Free" })));
        // Writes straight to the API's SQLite file. The WHERE clause compares upper() of both
        // sides so a match does not depend on the letter case of the stored Guid text, and exactly
        // one row must change.
        await using (var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={host.Api.DbPath}"))
        {
            await db.OpenAsync();
            var update = db.CreateCommand();
            update.CommandText = "UPDATE entity_types SET TenantId = $other WHERE upper(Id) = upper($id)";
            update.Parameters.AddWithValue("$other", Guid.NewGuid().ToString().ToUpperInvariant());
            update.Parameters.AddWithValue("$id", rooms.ToString());
            Assert.Equal(1, await update.ExecuteNonQueryAsync());
        }
        // The same id that was just created now answers 404, since the row belongs to a random
        // other tenant.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await owner.GetAsync($"/api/entities/types/{rooms}")).StatusCode);
    }

    [Fact]
    public async Task An_xlsx_of_products_is_reviewed_fixed_and_committed_and_a_bad_row_blocks_the_commit()
    {
        var shop = await host.ShopAsync();
        var owner = shop.Owner;
        var template = await owner.GetAsync("/api/import/template?kind=setup&lang=en");
        Assert.True(template.IsSuccessStatusCode);
        using var workbook = new XLWorkbook(await template.Content.ReadAsStreamAsync());
        var sheet = workbook.Worksheet("Products");
        // Row 1 of the Products sheet holds headers. Its first four cells are checked against the
        // English labels.
        Assert.Equal(["Name (Arabic)*", "Name (English)", "Category*", "Price*"], Enumerable.Range(1, 4).Select(c => sheet.Cell(1, c).GetString()));
        // Rows are written from sheet row 2, each with a fifth value placed after the four checked
        // columns. The second row's price "abc" is the only invalid cell, so the draft counts one
        // row to create and one problem.
        string[][] rows = [["سكر", "Sugar", "Grocery", "12.50", "6220000000011"], ["أرز", "Rice", "Grocery", "abc", "6220000000028"]];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 2, c + 1).Value = rows[r][c];
        using var file = new MemoryStream();
        workbook.SaveAs(file);

        var upload = new MultipartFormDataContent { { new ByteArrayContent(file.ToArray()), "file", "products.xlsx" } };
        var draft = await Data(owner.PostAsync("/api/import/drafts", upload));
        var draftId = Id(draft);
        Assert.Equal((1, 1), (draft.GetProperty("summary").GetProperty("toCreate").GetInt32(), draft.GetProperty("summary").GetProperty("problems").GetInt32()));
        var review = await Data(owner.GetAsync($"/api/import/drafts/{draftId}/rows?sheet=product"));
        // The review for the product sheet has exactly one row in problem status. Its problem
        // names the price column and the invalid-number code.
        var bad = review.GetProperty("items").EnumerateArray().Single(r => r.GetProperty("status").GetString() == "problem");
        Assert.Equal(("Rice", "product.price", "IMPORT_NUMBER_INVALID"), (bad.GetProperty("cells").GetProperty("product.nameEn").GetString(),
            bad.GetProperty("problems")[0].GetProperty("columnId").GetString(), bad.GetProperty("problems")[0].GetProperty("code").GetString()));

        async Task<int> Found(string name) => (await Data(owner.GetAsync($"/api/catalog/products?search={name}"))).GetProperty("totalCount").GetInt32();
        // Committing with mode "all" is refused while any row has a problem. Sugar, though valid,
        // is not created either, so nothing is committed.
        var refused = await owner.PostAsJsonAsync($"/api/import/drafts/{draftId}/commit", new { revision = draft.GetProperty("revision").GetInt32(), requestId = "first", mode = "all" });
        Assert.Equal("IMPORT_COMMIT_HAS_PROBLEMS", await ApiHost.ErrorCodeAsync(refused));
        Assert.Equal(0, await Found("Sugar"));

        // The patch sends both the row's revision and the draft revision read from the review, and
        // changes only the price cell, to 30.
        var fixedRow = await Data(owner.PatchAsJsonAsync($"/api/import/drafts/{draftId}/rows/{Id(bad)}", new
        {
            rowRevision = bad.GetProperty("revision").GetInt32(), draftRevision = review.GetProperty("draftRevision").GetInt32(),
            cells = new Dictionary<string, string> { ["product.price"] = "30" },
        }));
        Assert.Equal("ready", fixedRow.GetProperty("status").GetString());
        // The draft revision is read again after the patch rather than reused from the first
        // commit attempt. The second commit also carries a requestId different from the refused
        // one.
        var revision = (await Data(owner.GetAsync($"/api/import/drafts/{draftId}"))).GetProperty("revision").GetInt32();
        var committed = await Data(owner.PostAsJsonAsync($"/api/import/drafts/{draftId}/commit", new { revision, requestId = "second", mode = "all" }));
        Assert.Equal(("Committed", 2), (committed.GetProperty("status").GetString(), committed.GetProperty("committed").GetInt32()));
        var rice = (await Data(owner.GetAsync("/api/catalog/products?search=Rice"))).GetProperty("items")[0];
        // Rice keeps the value from the fifth column as its barcode and gets the corrected price
        // of 30.
        Assert.Equal((30m, "6220000000028"), (rice.GetProperty("price").GetDecimal(), rice.GetProperty("barcode").GetString()));
        Assert.Equal(1, await Found("Sugar"));
    }

    [Fact]
    public async Task Tickets_payments_stock_movements_and_shifts_of_a_date_range_come_back_as_csv_files()
    {
        var shop = await host.ShopAsync();
        var owner = shop.Owner;
        var ticketId = Id(await SellAsync(shop, (shop.Coffee, 2)));
        await PayAndCloseAsync(shop, ticketId);
        await StockItemAsync(shop, "Flour", 12, 0);

        // Today is taken in UTC, and the range runs from the day before to the day after, so
        // records made during this run fall inside it whatever the server's day boundary.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        async Task<string[]> Csv(string kind, DateOnly from, DateOnly to)
        {
            var response = await owner.GetAsync($"/api/export/{kind}?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}");
            Assert.Equal("text/csv", response.Content.Headers.ContentType?.MediaType);
            Assert.StartsWith(kind, response.Content.Headers.ContentDisposition?.FileName);
            // Splitting on '\n' with TrimEntries also strips any '\r', and RemoveEmptyEntries
            // drops the trailing blank line. The header counts as one line.
            return (await response.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        var tickets = await Csv("tickets", today.AddDays(-1), today.AddDays(1));
        Assert.Contains(tickets, l => l.StartsWith($"{ticketId},") && l.Contains(",Closed,"));
        Assert.Contains(await Csv("payments", today.AddDays(-1), today.AddDays(1)), l => l.Contains($",{ticketId},") && l.Contains(",Cash,"));
        Assert.Contains(await Csv("stock-movements", today.AddDays(-1), today.AddDays(1)), l => l.Contains(",Flour,Receive,12,"));
        Assert.Contains(await Csv("shifts", today.AddDays(-1), today.AddDays(1)), l => l.StartsWith($"{shop.ShiftId},"));

        // For a range long before this run each export has no rows, so the file holds only its
        // header line.
        foreach (var kind in new[] { "tickets", "payments", "stock-movements", "shifts" })
            Assert.Single(await Csv(kind, new DateOnly(2020, 1, 1), new DateOnly(2020, 1, 31)));
    }

    [Fact]
    public async Task Low_stock_notifies_the_admins_and_telemetry_reaches_the_collector_only_when_opted_in()
    {
        var shop = await host.ShopAsync();
        var owner = shop.Owner;
        // A quantity of 3 against a reorder point of 5 puts the item below its reorder point.
        await StockItemAsync(shop, "Syrup", 3, 5);
        // Runs the inventory alert worker's pass once, directly, rather than waiting for its
        // schedule.
        await host.Worker<SingleDatabaseInventoryAlertWorker>().RunOnceAsync(CancellationToken.None);
        var alert = (await Data(owner.GetAsync("/api/notifications/?pageSize=100"))).GetProperty("items").EnumerateArray()
            .Single(n => n.GetProperty("source").GetString() == "LowStockAlert");
        Assert.Equal(("""{"key":"lowStock","params":{"count":1}}""", false), (alert.GetProperty("message").GetString(), alert.GetProperty("isRead").GetBoolean()));
        // Other tests add notifications to the same tenant, so the unread count is checked as one
        // less than the count read just before marking.
        var unread = (await Data(owner.GetAsync("/api/notifications/unread-count"))).GetInt32();
        await Data(owner.PostAsJsonAsync("/api/notifications/mark-read", new { ids = new[] { Id(alert) } }));
        Assert.Equal(unread - 1, (await Data(owner.GetAsync("/api/notifications/unread-count"))).GetInt32());

        // Opted out (the shop's setup): the event is not recorded, so the flush delivers nothing.
        var flush = host.Worker<TelemetryFlushWorker>();
        // Feedback reports enabled here, while the usage event posted below is not recorded,
        // because the tenant has not opted in.
        Assert.True((await Data(owner.GetAsync("/api/feedback/status"))).GetProperty("enabled").GetBoolean());
        (await owner.PostAsJsonAsync("/api/telemetry/events", new { events = new[] { new { @event = "screen_viewed", props = new { screen_name = "/opted-out" } } } })).EnsureSuccessStatusCode();
        await flush.RunOnceAsync(CancellationToken.None);
        Assert.DoesNotContain(host.Collector.Events, e => e.GetProperty("eventName").GetString() == "screen_viewed");

        // The tenant settings PUT carries every field, and only telemetryOptIn is switched on.
        await Data(owner.PutAsJsonAsync("/api/settings/tenant", new
        {
            name = "Corner Shop", nameAr = "متجر", address = (string?)null, addressAr = (string?)null, phone = (string?)null, taxId = (string?)null,
            logoUrl = (string?)null, receiptFooter = (string?)null, receiptFooterAr = (string?)null, baseCurrency = "EGP", defaultLanguage = "ar",
            requireShiftForSales = true, telemetryOptIn = true,
        }));
        (await owner.PostAsJsonAsync("/api/telemetry/events", new
        {
            events = new object[] { new { @event = "screen_viewed", props = new { screen_name = "/sales" } }, new { @event = "feature_used", props = new { feature_key = "import" } } },
        })).EnsureSuccessStatusCode();
        (await owner.PostAsJsonAsync("/api/feedback", new { category = "idea", message = "More reports, please", contact = "owner@shop.test", screen = "/reports/42" })).EnsureSuccessStatusCode();
        await flush.RunOnceAsync(CancellationToken.None);

        // Exactly one screen_viewed event reaches the collector, and it is the /sales one, because
        // the /opted-out event from before the opt-in was never recorded.
        Assert.Equal(["screen_viewed /sales"], host.Collector.Events.Where(e => e.GetProperty("eventName").GetString() == "screen_viewed")
            .Select(e => $"screen_viewed {e.GetProperty("props").GetProperty("screen_name")}"));
        Assert.Contains(host.Collector.Events, e => e.GetProperty("eventName").GetString() == "feature_used" && e.GetProperty("props").GetProperty("feature_key").GetString() == "import");
        var feedback = Assert.Single(host.Collector.Feedback);
        // The feedback screen "/reports/42" arrives as "/reports/:id", so the numeric segment is
        // replaced before sending.
        Assert.Equal(("More reports, please", "/reports/:id", "idea"),
            (feedback.GetProperty("message").GetString(), feedback.GetProperty("screen").GetString(), feedback.GetProperty("category").GetString()));
        // Every event and feedback payload carries the same instanceId.
        Assert.Single(host.Collector.Events.Concat(host.Collector.Feedback).Select(p => p.GetProperty("instanceId").GetString()).Distinct());
    }
}
