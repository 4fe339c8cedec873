/*
 * Drives the point-of-sale HTTP API end to end against one shared test host: selling, corrections,
 * shift cash, customer accounts, kitchen display routing, reports and the trial block on sales.
 * ShopAsync builds a fresh category with two products, a milk modifier and the seeded tenders, and
 * opens a shift only when the branch has none. The tests then chain calls through Post, Get,
 * TicketAsync and PayAsync, each taking the ticket JSON one call returns and passing it to the
 * next. Other tests in the class use the same host, so assertions use fresh product ids, before
 * and after deltas or lower bounds wherever other tests' rows could show up.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Alnerio.Domain.POS.Enums;
using Alnerio.Licensing;
using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Api.Tests;

public sealed class SellTests(ApiHost host) : IClassFixture<ApiHost>
{
    /// <summary>
    /// Ids of one test's shop: the owner client, the first listed branch, the two products, the
    /// milk modifier on coffee, and the three tenders looked up by name.
    /// </summary>
    private sealed record Shop(HttpClient Owner, Guid Branch, Guid Coffee, Guid Cake, Guid Milk, Guid Cash, Guid Card, Guid OnAccount);

    /// <summary>
    /// Posts an empty JSON object when no body is given, and sends an Idempotency-Key header only
    /// when a key is passed, so the same key can be used to replay a write.
    /// </summary>
    private static async Task<JsonElement> Post(HttpClient client, string url, object? body = null, string? key = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body ?? new { }) };
        if (key is not null) request.Headers.Add("Idempotency-Key", key);
        return await ApiHost.DataAsync(await client.SendAsync(request));
    }

    private static async Task<JsonElement> Get(HttpClient client, string url) => await ApiHost.DataAsync(await client.GetAsync(url));

    private static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();
    private static decimal Money(JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    /// <summary>A coffee (30, with a 5 milk modifier) and a cake (45) of a fresh category, the seeded tenders, an open shift.</summary>
    private async Task<Shop> ShopAsync()
    {
        var owner = await host.OwnerAsync();
        // Takes the first branch the catalog lists, so every shop built on this host sells from
        // the same branch.
        var branch = Id((await Get(owner, "/api/catalog/branches"))[0]);
        var category = Id(await Post(owner, "/api/catalog/categories", new { nameAr = "مشروبات", nameEn = "Drinks", sortOrder = 1 }));
        async Task<Guid> Product(string name, decimal price) => Id(await Post(owner, "/api/catalog/products", new
        {
            nameAr = name, nameEn = name, productType = 0, price, currency = "EGP", categoryId = category,
            barcode = Guid.NewGuid().ToString("N")[..12], etaItemCode = "EG-" + name,
        }));
        var coffee = await Product("Coffee", 30);
        var cake = await Product("Cake", 45);
        var group = Id(await Post(owner, $"/api/catalog/products/{coffee}/modifier-groups", new
        {
            nameAr = "إضافات", nameEn = "Extras", isRequired = false, allowMultiple = true, minSelections = 0, maxSelections = 2, sortOrder = 1,
        }));
        var milk = Id(await Post(owner, $"/api/catalog/products/{coffee}/modifier-groups/{group}/modifiers",
            new { nameAr = "حليب", nameEn = "Milk", priceAdjustment = 5, sortOrder = 1 }));
        // Keys the seeded tenders by display name; ToDictionary throws if two methods share a
        // name, and the indexing on the return line throws if Cash, Credit/Debit Card or On
        // Account is missing.
        var tenders = (await Get(owner, "/api/settings/payment-methods")).EnumerateArray().ToDictionary(m => m.GetProperty("name").GetString()!, Id);
        // An earlier test may have left a shift open on this branch or closed it, so a new one
        // with an opening balance of 100 is opened only when none is current.
        if ((await Get(owner, $"/api/shifts/current?branchId={branch}")).ValueKind == JsonValueKind.Null)
            await Post(owner, "/api/shifts", new { branchId = branch, openingBalance = 100 });
        return new Shop(owner, branch, coffee, cake, milk, tenders["Cash"], tenders["Credit/Debit Card"], tenders["On Account"]);
    }

    /// <summary>
    /// With no ticket body it opens a ticket on the shop's branch; each line is then added with no
    /// modifiers. It returns the ticket as the last call answered it, so with no lines that is the
    /// newly created ticket.
    /// </summary>
    private static async Task<JsonElement> TicketAsync(Shop s, object? ticket = null, params (Guid Product, decimal Quantity)[] lines)
    {
        var t = await Post(s.Owner, "/api/pos/tickets", ticket ?? new { branchId = s.Branch });
        foreach (var (product, quantity) in lines)
            t = await Post(s.Owner, $"/api/pos/tickets/{Id(t)}/orders", new { productId = product, quantity, modifiers = Array.Empty<object>() });
        return t;
    }

    private static Task<JsonElement> PayAsync(Shop s, JsonElement t, Guid method, string name, decimal amount) =>
        Post(s.Owner, $"/api/pos/tickets/{Id(t)}/payments", new { paymentMethodId = method, paymentMethodName = name, amount, currency = "EGP" });

    [Fact]
    public async Task Sell_two_products_with_a_modifier_and_a_discount_for_cash_with_change_and_the_receipt_is_issued()
    {
        var s = await ShopAsync();
        // A default file-mode receipt printer on the branch gives the close a target, so the
        // receipt issuance checked later has one print job.
        await Post(s.Owner, "/api/printing/printers", new
        {
            name = "receipts", displayNameAr = "طابعة", displayNameEn = "Receipts", branchId = s.Branch, printerType = "Receipt", paperWidth = 80,
            hasCutter = true, hasCashDrawer = false, hostId = "server", connectionKind = "UsbPort", connectionTarget = "receipts", printMode = "File", isDefault = true,
        });

        // A till write sent again with its key answers the booked ticket instead of a second one.
        var t = await Post(s.Owner, "/api/pos/tickets", new { branchId = s.Branch }, key: "sell-create");
        // The replayed create must return the same ticket id as the first call with this key.
        Assert.Equal(Id(t), Id(await Post(s.Owner, "/api/pos/tickets", new { branchId = s.Branch }, key: "sell-create")));
        var url = $"/api/pos/tickets/{Id(t)}";
        // Each line and the discount carry their own key, so they are booked once each and could
        // be replayed safely.
        await Post(s.Owner, url + "/orders", new { productId = s.Coffee, quantity = 2, modifiers = new[] { new { modifierId = s.Milk, nameAr = "حليب", nameEn = "Milk", priceAdjustment = 5 } } }, key: "sell-coffee");
        await Post(s.Owner, url + "/orders", new { productId = s.Cake, quantity = 1, modifiers = Array.Empty<object>() }, key: "sell-cake");
        t = await Post(s.Owner, url + "/discount", new { percentage = 10, reason = "regular" }, key: "sell-discount");
        // (30 + 5) x 2 + 45 = 115, less 10% = 103.50, plus 14% VAT = 117.99.
        Assert.Equal((115m, -11.5m, 14.49m, 117.99m), (Money(t, "subtotal"), Money(t, "totalDiscount"), Money(t, "totalTax"), Money(t, "grandTotal")));
        // Change is the overpayment: 200 - 117.99 = 82.01, with nothing left to pay.
        t = await PayAsync(s, t, s.Cash, "Cash", 200);
        Assert.Equal((117.99m, 0m, 82.01m), (Money(t, "totalPaid"), Money(t, "remainingBalance"), Money(t, "changeAmount")));
        await Post(s.Owner, url + "/close");

        t = await Get(s.Owner, url);
        Assert.Equal((int)TicketState.Closed, t.GetProperty("state").GetInt32());
        var lines = t.GetProperty("orderLines").EnumerateArray().ToDictionary(l => l.GetProperty("productId").GetGuid());
        // Lines are keyed by product id; the coffee line's total includes the modifier on both
        // units, (30 + 5) x 2 = 70.
        Assert.Equal((2m, 70m, "Milk"), (Money(lines[s.Coffee], "quantity"), Money(lines[s.Coffee], "totalPrice"),
            lines[s.Coffee].GetProperty("modifiers")[0].GetProperty("nameEn").GetString()));
        Assert.Equal(45m, Money(lines[s.Cake], "totalPrice"));
        // Closing issues exactly one original customer receipt, and the ticket's receipt block
        // points at that same issuance.
        var receipt = Assert.Single((await Get(s.Owner, url + "/receipts")).EnumerateArray());
        Assert.Equal(("Original", "customer-receipt", 1), (receipt.GetProperty("kind").GetString(),
            receipt.GetProperty("documentKey").GetString(), receipt.GetProperty("jobCount").GetInt32()));
        Assert.Equal(receipt.GetProperty("id").GetGuid(), t.GetProperty("receipt").GetProperty("saleReceiptIssuanceId").GetGuid());

        // Sent without the Post helper so the failed response can be read for its error code after
        // the ticket is closed.
        var late = await s.Owner.PostAsJsonAsync(url + "/orders", new { productId = s.Cake, quantity = 1, modifiers = Array.Empty<object>() });
        Assert.Equal("TICKET_CLOSED", await ApiHost.ErrorCodeAsync(late));
    }

    [Fact]
    public async Task Corrections_void_refund_reopen_split_transfer_and_a_timed_product()
    {
        var s = await ShopAsync();

        // One coffee and two cakes, sent before the void so the cake line is voided after it was
        // sent.
        var t = await TicketAsync(s, null, (s.Coffee, 1), (s.Cake, 2));
        var url = $"/api/pos/tickets/{Id(t)}";
        await Post(s.Owner, url + "/send");
        // The cake line is taken from the ticket as the last order call returned it, before the
        // send.
        var cakeLine = t.GetProperty("orderLines").EnumerateArray().Single(l => l.GetProperty("productId").GetGuid() == s.Cake);
        t = await Post(s.Owner, $"{url}/orders/{Id(cakeLine)}/void", new { reason = "dropped" });
        // With both cakes voided only the coffee counts: subtotal 30, and 30 plus 14% VAT is
        // 34.20.
        Assert.Equal((30m, 34.2m), (Money(t, "subtotal"), Money(t, "grandTotal")));
        Assert.Contains(t.GetProperty("orderLines").EnumerateArray(), l => Id(l) == Id(cakeLine) && l.GetProperty("state").GetInt32() == (int)OrderLineState.Voided);

        await PayAsync(s, t, s.Cash, "Cash", 34.2m);
        await Post(s.Owner, url + "/close");
        // A refund of 10 from the 34.20 paid leaves 24.20 paid and 10 owing again; the tender id
        // is sent here as a string.
        t = await Post(s.Owner, url + "/refund", new { amount = 10, reason = "cold", paymentMethodId = s.Cash.ToString() });
        Assert.Equal((24.2m, 10m), (Money(t, "totalPaid"), Money(t, "remainingBalance")));
        t = await Post(s.Owner, url + "/reopen", new { reason = "fix the order" });
        Assert.Equal((int)TicketState.Open, t.GetProperty("state").GetInt32());

        var whole = await TicketAsync(s, null, (s.Coffee, 1), (s.Cake, 1));
        var moved = whole.GetProperty("orderLines").EnumerateArray().Single(l => l.GetProperty("productId").GetGuid() == s.Cake);
        // Splitting moves only the listed cake line to a new ticket, leaving the coffee behind:
        // source subtotal 30, new ticket 45.
        var split = await Post(s.Owner, $"/api/pos/tickets/{Id(whole)}/split", new { orderLineIds = new[] { Id(moved) } });
        Assert.Equal(Id(moved), Id(Assert.Single(split.GetProperty("new").GetProperty("orderLines").EnumerateArray())));
        Assert.Equal((30m, 45m), (Money(split.GetProperty("source"), "subtotal"), Money(split.GetProperty("new"), "subtotal")));

        // A table type with two instances gives the transfer a source and a target table.
        var table = Id(await Post(s.Owner, "/api/entities/types", new { nameAr = "طاولة", nameEn = "Table", defaultState = "Available" }));
        var t1 = Id(await Post(s.Owner, "/api/entities/instances", new { entityTypeId = table, name = "T1" }));
        var t2 = Id(await Post(s.Owner, "/api/entities/instances", new { entityTypeId = table, name = "T2" }));
        var seated = await TicketAsync(s, null, (s.Coffee, 1));
        await Post(s.Owner, $"/api/pos/tickets/{Id(seated)}/entities", new { entityId = t1, entityTypeName = "Table", entityName = "T1" });
        // After the transfer the ticket still has a single entity link, now pointing at T2 and
        // carrying its name.
        seated = await Post(s.Owner, $"/api/pos/tickets/{Id(seated)}/transfer", new { targetEntityInstanceId = t2 });
        Assert.Equal((t2, "T2"), (Assert.Single(seated.GetProperty("entityLinks").EnumerateArray()).GetProperty("entityId").GetGuid(),
            seated.GetProperty("entityLinks")[0].GetProperty("entityName").GetString()));

        var category = (await Get(s.Owner, $"/api/catalog/products/{s.Coffee}")).GetProperty("categoryId").GetGuid();
        // Product type 3 with timed block, minimum and grace minutes makes a product billed by
        // elapsed time; it reuses the coffee's category.
        var console = Id(await Post(s.Owner, "/api/catalog/products", new
        {
            nameAr = "بلايستيشن", nameEn = "Console", productType = 3, price = 60, currency = "EGP", categoryId = category,
            barcode = Guid.NewGuid().ToString("N")[..12], etaItemCode = "EG-C", timedBlockMinutes = 60, timedMinimumMinutes = 30, timedGraceMinutes = 5,
        }));
        // An empty ticket on the branch holds only the timer.
        var timed = $"/api/pos/tickets/{Id(await TicketAsync(s))}";
        // The idempotency key travels in the body here rather than in a header, and the same
        // object is posted twice.
        var start = new { productId = console, idempotencyKey = "timer-start" };
        await Post(s.Owner, $"{timed}/timers", start);
        // Sent again with its key and no entity, the start answers the booked session, not a second one.
        t = await Post(s.Owner, $"{timed}/timers", start);
        var timer = t.GetProperty("timers").EnumerateArray().Single(x => x.GetProperty("productId").GetGuid() == console);
        Assert.Equal("Running", timer.GetProperty("state").GetString());
        t = await Post(s.Owner, $"{timed}/timers/{Id(timer)}/stop");
        // Stopped at once, the session bills its 30-minute minimum at 60 an hour.
        Assert.Equal("Stopped", t.GetProperty("timers").EnumerateArray().Single(x => Id(x) == Id(timer)).GetProperty("state").GetString());
        var billed = t.GetProperty("orderLines").EnumerateArray().Single(l => l.GetProperty("timerId").ValueKind != JsonValueKind.Null);
        // Half of the 60-minute block at 60 gives a line of 30 minutes costing 30.
        Assert.Equal((30, 30m), (billed.GetProperty("timedMinutes").GetInt32(), Money(billed, "totalPrice")));
    }

    [Fact]
    public async Task Shift_cash_in_and_out_close_with_a_count_and_the_z_report_shows_sales_and_difference()
    {
        var s = await ShopAsync();
        // The shift ShopAsync found or opened; this test closes it, so a later ShopAsync opens a
        // new one.
        var shift = await Get(s.Owner, $"/api/shifts/current?branchId={s.Branch}");
        var url = $"/api/shifts/{Id(shift)}";
        // Two cakes: 90 plus 14% VAT is 102.60, paid in cash.
        var t = await TicketAsync(s, null, (s.Cake, 2));
        await PayAsync(s, t, s.Cash, "Cash", 102.6m);
        await Post(s.Owner, $"/api/pos/tickets/{Id(t)}/close");
        await Post(s.Owner, url + "/cash-in", new { amount = 50, reason = "float" }, key: "shift-in");
        // The second cash-in repeats the key, so the Z report counts 50 in, not 100.
        await Post(s.Owner, url + "/cash-in", new { amount = 50, reason = "float" }, key: "shift-in");
        await Post(s.Owner, url + "/cash-out", new { amount = 20, reason = "supplies" });

        // The day's sales count once, in the open shift's live row as in its closed one.
        var day = $"/api/shifts/day-summary?branchId={s.Branch}";
        var live = Money((await Get(s.Owner, day)).GetProperty("totals"), "totalSales");
        var closed = await Post(s.Owner, url + "/close", new { actualCash = 1000, notes = "counted" });
        Assert.Equal(live, Money((await Get(s.Owner, day)).GetProperty("totals"), "totalSales"));
        var z = await Get(s.Owner, url + "/z-report");
        Assert.Equal(Money(closed, "expectedCash"), Money(z, "expectedCash"));
        Assert.Equal((50m, 20m), (Money(z, "cashIn"), Money(z, "cashOut")));
        // Only lower bounds, because the shift may hold sales other tests booked on this branch
        // while it was open.
        Assert.True(Money(z, "totalSales") >= 102.6m && Money(z, "cashTotal") >= 102.6m);
        // Expected cash is the opening balance plus cash sales, cash collected on customer
        // accounts and the net cash moved in and out of the till.
        Assert.Equal(Money(z, "openingBalance") + Money(z, "cashTotal") + Money(z, "cashAccountCollections") + 50 - 20, Money(z, "expectedCash"));
        // Variance is the counted 1000 less the expected cash.
        Assert.Equal((1000m, 1000m - Money(z, "expectedCash")), (Money(z, "actualCash"), Money(z, "variance")));
    }

    [Fact]
    public async Task Customer_buys_on_account_pays_part_and_the_statement_agrees_with_the_balance()
    {
        var s = await ShopAsync();
        var customer = Id(await Post(s.Owner, "/api/customers/", new { name = "Mona", phone = "01000000001", address = "Cairo", notes = "", tags = "" }));
        var t = await TicketAsync(s, new { branchId = s.Branch, customerId = customer }, (s.Cake, 2), (s.Coffee, 1));
        // 2 x 45 + 30 = 120, plus 14% VAT = 136.80, all on account.
        await PayAsync(s, t, s.OnAccount, "On Account", 136.8m);
        await Post(s.Owner, $"/api/pos/tickets/{Id(t)}/close");
        // The customer balance is read as a whole number in hundredths: the 136.80 charged on
        // account is 13680.
        Assert.Equal(13680, (await Get(s.Owner, $"/api/customers/{customer}")).GetProperty("currentBalance").GetInt64());

        // The collected amount is in the same hundredths, so 5000 is 50.00, leaving 13680 - 5000 =
        // 8680.
        var paid = await Post(s.Owner, $"/api/customers/{customer}/collect-payment", new { amount = 5000, paymentMethodId = s.Cash, branchId = s.Branch, notes = "part" });
        var statement = await Get(s.Owner, $"/api/customers/{customer}/statement");
        Assert.Equal((13680L, 5000L, 8680L), (statement.GetProperty("totalCharges").GetInt64(),
            statement.GetProperty("totalPayments").GetInt64(), statement.GetProperty("closingBalance").GetInt64()));
        Assert.Equal(8680, paid.GetProperty("currentBalance").GetInt64());
        // The statement lists the ticket charge first and the collection second, the second ending
        // at the new balance.
        Assert.Equal(Id(t), statement.GetProperty("transactions")[0].GetProperty("ticketId").GetGuid());
        Assert.Equal(8680, statement.GetProperty("transactions")[1].GetProperty("balanceAfter").GetInt64());

        // A page after the first starts from the previous page's last balance, so a write-down shows as one.
        await Post(s.Owner, $"/api/customers/{customer}/adjust-balance", new { amount = -1000, notes = "goodwill", branchId = s.Branch });
        // With one entry per page, page 3 holds only the write-down as the third entry, so the
        // page's adjustment total is exactly -1000.
        var third = await Get(s.Owner, $"/api/customers/{customer}/statement?page=3&pageSize=1");
        Assert.Equal(-1000, third.GetProperty("totalAdjustments").GetInt64());
    }

    [Fact]
    public async Task Kitchen_stations_receive_their_routed_lines_and_advance_and_recall_change_the_state()
    {
        var s = await ShopAsync();
        // Turns on the kitchen display and restores the system send rule if it is missing, so
        // sending a ticket creates station cards.
        await Post(s.Owner, "/api/entities/features", new { featureName = "KitchenDisplay", isEnabled = true });
        var missing = await Get(s.Owner, "/api/automation/rules/missing-defaults");
        if (missing.EnumerateArray().Any(r => r.GetProperty("key").GetString() == "sys:kds-send"))
            await Post(s.Owner, "/api/automation/rules/restore-missing", new { key = "sys:kds-send" });
        // Creates a station on the branch and routes a single product to it; DataAsync is awaited
        // on the PUT response as well.
        async Task<Guid> Station(string name, Guid product)
        {
            var id = Id(await Post(s.Owner, "/api/kds/stations", new { branchId = s.Branch, name, nameAr = name, sortOrder = 1 }));
            await ApiHost.DataAsync(await s.Owner.PutAsJsonAsync($"/api/kds/stations/{id}/routing", new { stationId = id, rules = new[] { new { productId = product } } }));
            return id;
        }
        var bar = await Station("Bar", s.Coffee);
        var pastry = await Station("Pastry", s.Cake);

        var t = await TicketAsync(s, null, (s.Coffee, 2), (s.Cake, 1));
        await Post(s.Owner, $"/api/pos/tickets/{Id(t)}/send");
        // Each station gets one card holding only its routed product: the bar has both coffees,
        // the pastry the single cake.
        var atBar = Assert.Single((await Get(s.Owner, $"/api/kds/stations/{bar}/tickets")).EnumerateArray());
        var atPastry = Assert.Single((await Get(s.Owner, $"/api/kds/stations/{pastry}/tickets")).EnumerateArray());
        Assert.Equal(("Coffee", 2m), (atBar.GetProperty("orderLines")[0].GetProperty("productNameEn").GetString(), Money(atBar.GetProperty("orderLines")[0], "quantity")));
        Assert.Equal("Cake", Assert.Single(atPastry.GetProperty("orderLines").EnumerateArray()).GetProperty("productNameEn").GetString());

        var kds = $"/api/kds/tickets/{Id(atBar)}";
        // Each advance moves the bar card one step, New to Preparing to Ready, and recall steps it
        // back to Preparing.
        Assert.Equal("Preparing", (await Post(s.Owner, kds + "/advance")).GetProperty("state").GetString());
        Assert.Equal("Ready", (await Post(s.Owner, kds + "/advance")).GetProperty("state").GetString());
        Assert.Equal("Preparing", (await Post(s.Owner, kds + "/recall")).GetProperty("state").GetString());
        var states = (await Get(s.Owner, $"/api/kds/ticket-status/{Id(t)}")).GetProperty("orderLineStates");
        // The ticket status maps lines to states; sorted, the values show the coffee line still
        // Preparing and the cake line still New.
        Assert.Equal(["New", "Preparing"], states.EnumerateObject().Select(p => p.Value.GetString()!).Order());

        // A split that takes the only open kitchen card along leaves the paid source as it was.
        var paid = await TicketAsync(s, null, (s.Coffee, 1));
        await Post(s.Owner, $"/api/pos/tickets/{Id(paid)}/send");
        // The cake is added after the send, so only the coffee has a kitchen card; the ticket is
        // then paid in full at its own grand total.
        paid = await Post(s.Owner, $"/api/pos/tickets/{Id(paid)}/orders", new { productId = s.Cake, quantity = 1, modifiers = Array.Empty<object>() });
        paid = await PayAsync(s, paid, s.Cash, "Cash", Money(paid, "grandTotal"));
        var coffee = paid.GetProperty("orderLines").EnumerateArray().Single(l => l.GetProperty("productId").GetGuid() == s.Coffee);
        var split = await Post(s.Owner, $"/api/pos/tickets/{Id(paid)}/split", new { orderLineIds = new[] { Id(coffee) } });
        Assert.Equal((int)TicketState.Paid, split.GetProperty("source").GetProperty("state").GetInt32());
    }

    [Fact]
    public async Task Reports_of_daily_sales_product_sales_and_payment_methods_count_the_sales_made()
    {
        var s = await ShopAsync();
        // Reads the daily sales total and ticket count and the cash and card totals; a tender
        // without a row yet reads as 0.
        async Task<(decimal Sales, int Tickets, decimal Cash, decimal Card)> Totals()
        {
            var daily = await Get(s.Owner, "/api/reports/daily-sales");
            var methods = (await Get(s.Owner, "/api/reports/payment-methods")).GetProperty("items").EnumerateArray()
                .ToDictionary(m => m.GetProperty("methodId").GetGuid(), m => Money(m, "totalAmount"));
            return (Money(daily, "totalSales"), daily.GetProperty("ticketCount").GetInt32(), methods.GetValueOrDefault(s.Cash), methods.GetValueOrDefault(s.Card));
        }
        // Other tests on this host also sell, so totals are compared as the change from this
        // snapshot.
        var before = await Totals();

        // Three coffees, 90 plus 14% VAT, is 102.60 in cash; two cakes and a coffee, 120 plus VAT,
        // is 136.80 by card, 239.40 in all.
        var cash = await TicketAsync(s, null, (s.Coffee, 3));
        await PayAsync(s, cash, s.Cash, "Cash", 102.6m);
        await Post(s.Owner, $"/api/pos/tickets/{Id(cash)}/close");
        var card = await TicketAsync(s, null, (s.Cake, 2), (s.Coffee, 1));
        await PayAsync(s, card, s.Card, "Credit/Debit Card", 136.8m);
        await Post(s.Owner, $"/api/pos/tickets/{Id(card)}/close");

        var after = await Totals();
        Assert.Equal((239.4m, 2, 102.6m, 136.8m), (after.Sales - before.Sales, after.Tickets - before.Tickets, after.Cash - before.Cash, after.Card - before.Card));
        // Product figures need no snapshot because ShopAsync created these products for this test
        // alone; revenue is before tax, 4 x 30 = 120 and 2 x 45 = 90.
        var products = (await Get(s.Owner, "/api/reports/product-sales")).GetProperty("items").EnumerateArray()
            .ToDictionary(p => p.GetProperty("productId").GetGuid(), p => (Money(p, "quantitySold"), Money(p, "revenue")));
        Assert.Equal((4m, 120m), products[s.Coffee]);
        Assert.Equal((2m, 90m), products[s.Cake]);
    }

    [Fact]
    public async Task Sales_are_refused_once_the_trial_has_ended()
    {
        var s = await ShopAsync();
        // This ticket is opened while sales are still allowed, so the later refusal of an added
        // line applies to a ticket that already exists.
        var open = await TicketAsync(s, null, (s.Cake, 1));
        var trial = host.Services.GetRequiredService<TrialStateProvider>();
        var start = trial.ReadProvisionalStart()!.Value;
        // Moving the provisional start 60 days back and refreshing makes the provider treat the
        // trial as ended; both creating a ticket and adding a line are then refused with the same
        // reason.
        trial.ReanchorProvisionalStart(DateTime.UtcNow.AddDays(-60));
        trial.Refresh();
        try
        {
            Assert.Equal(SalesBlockReasons.SalesProvisionalExpired, await ApiHost.ErrorCodeAsync(await s.Owner.PostAsJsonAsync("/api/pos/tickets", new { branchId = s.Branch })));
            Assert.Equal(SalesBlockReasons.SalesProvisionalExpired, await ApiHost.ErrorCodeAsync(await s.Owner.PostAsJsonAsync($"/api/pos/tickets/{Id(open)}/orders",
                new { productId = s.Coffee, quantity = 1, modifiers = Array.Empty<object>() })));
        }
        finally
        {
            // The original start is put back even if an assertion fails, because the provider
            // belongs to the shared host; the ticket sold afterwards confirms sales work again.
            trial.ReanchorProvisionalStart(start);
            trial.Refresh();
        }
        await TicketAsync(s, null, (s.Coffee, 1));
    }
}
