/*
 * Exercises the catalog, daily availability, inventory, procurement, pharmacy and electronics
 * endpoints over HTTP as the owner. It checks stock quantities, costs and statuses against numbers
 * worked out by hand. All tests share one ApiHost and its database through the class fixture, so
 * each test creates its own categories, products and items, with barcodes and SKUs used nowhere
 * else. Requests go through Get, Post and Put, which return the response's data element. Sales go
 * through SellAsync, which fills, pays and closes one ticket.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Alnerio.Api.Tests;

/// <summary>Catalog, daily availability, inventory, procurement, pharmacy and electronics over HTTP.</summary>
public sealed class StockTests(ApiHost host) : IClassFixture<ApiHost>
{
    /// <summary>
    /// Sent as serialNumberRecordId when an RMA names its unit only by the serial number text.
    /// </summary>
    private static readonly Guid None = Guid.Empty;

    [Fact]
    public async Task Catalog_products_with_price_list_modifiers_variants_and_scale_rule()
    {
        var c = await host.OwnerAsync();
        var drinks = Id(await Post(c, "/api/catalog/categories", new { nameAr = "مشروبات", nameEn = "Drinks", sortOrder = 1 }));
        var cheeses = Id(await Post(c, "/api/catalog/categories", new { nameAr = "أجبان", nameEn = "Cheeses", sortOrder = 2 }));
        // A dozen unit with factor 12 in the Count group; the list call confirms it was stored.
        var dozen = await Post(c, "/api/inventory/uoms", new { groupName = "Count", name = "dozen", nameAr = "دستة", conversionFactor = 12, isBaseUnit = false });
        Assert.Contains(Items(await Get(c, "/api/inventory/uoms")), u => u.GetProperty("id").GetGuid() == Id(dozen));

        var coffee = Id(await Product(c, "قهوة", "Coffee", 30, drinks, "C-100"));
        var tea = Id(await Product(c, "شاي", "Tea", 20, drinks, "C-101", productType: 1));
        var cheese = await Post(c, "/api/catalog/products", new
        {
            nameAr = "جبنة", nameEn = "Cheese", productType = 0, price = 120, currency = "EGP", categoryId = cheeses,
            barcode = "C-102", etaItemCode = "", soldBy = 1, unitCode = "KGM", quantityDecimals = 3, scaleCode = "00042",
        });
        // The scale code is sent as "00042" and comes back as "42", so leading zeros are dropped.
        Assert.Equal("42", cheese.GetProperty("scaleCode").GetString());
        // 600 KiB of zero bytes sent as a PNG data URL. The refusal reports 512 KiB (524288 bytes)
        // in details.maxBytes.
        var tooLarge = await c.PutAsJsonAsync($"/api/catalog/products/{coffee}/image", new { imageData = "data:image/png;base64," + Convert.ToBase64String(new byte[600 * 1024]) });
        Assert.Equal(512 * 1024, JsonDocument.Parse(await tooLarge.Content.ReadAsStringAsync()).RootElement.GetProperty("details").GetProperty("maxBytes").GetInt32());

        var size = Id(await Post(c, $"/api/catalog/products/{coffee}/modifier-groups", new
        { nameAr = "حجم", nameEn = "Size", isRequired = false, allowMultiple = false, minSelections = 0, maxSelections = 1, sortOrder = 0 }));
        var large = Id(await Post(c, $"/api/catalog/products/{coffee}/modifier-groups/{size}/modifiers", new { nameAr = "كبير", nameEn = "Large", priceAdjustment = 5, sortOrder = 0 }));
        await Post(c, $"/api/catalog/products/{coffee}/modifier-groups/{size}/modifiers", new { nameAr = "صغير", nameEn = "Small", priceAdjustment = 0, sortOrder = 1 });
        var groups = await Get(c, $"/api/catalog/products/{coffee}/modifiers");
        // Both modifiers sit in the Size group, which is the only group and comes first.
        Assert.Equal(2, groups[0].GetProperty("modifiers").GetArrayLength());

        var green = Id(await Post(c, $"/api/catalog/products/{tea}/variants", new { nameAr = "أخضر", nameEn = "Green", price = 22, barcode = "C-101-G", sortOrder = 0 }));
        await Post(c, $"/api/catalog/products/{tea}/variants", new { nameAr = "أسود", nameEn = "Black", price = 20, sortOrder = 1 });
        Assert.Equal(2, (await Get(c, $"/api/catalog/products/{tea}/variants")).GetArrayLength());

        // One entry for each kind of override: a product price, a variant price and a modifier
        // price, all in one list.
        var list = await Post(c, "/api/catalog/price-lists", new
        {
            nameAr = "جملة", nameEn = "Wholesale",
            entries = new object[]
            {
                new { productId = coffee, price = 25 },
                new { productId = tea, variantId = green, price = 18 },
                new { productId = coffee, modifierId = large, price = 3 },
            },
        });
        Assert.Equal(3, list.GetProperty("entries").GetArrayLength());
        var pricing = await Get(c, $"/api/catalog/products/{coffee}/pricing");
        // The coffee pricing view shows the wholesale product price 25 rather than the base price
        // 30.
        Assert.Equal(25m, pricing.GetProperty("priceLists")[0].GetProperty("price").GetDecimal());

        // Prefix 21 with codeLength 5 and a value of length 5 with 3 decimals. Only the prefix is
        // read back.
        await Post(c, "/api/catalog/scale-barcode-rules", new { name = "Weight 21", prefix = "21", codeLength = 5, valueKind = 0, valueLength = 5, valueDecimals = 3 });
        Assert.Contains(Items(await Get(c, "/api/catalog/scale-barcode-rules")), r => r.GetProperty("prefix").GetString() == "21");

        var updated = await ApiHost.DataAsync(await c.PutAsJsonAsync($"/api/catalog/products/{coffee}", new
        { nameAr = "قهوة تركي", nameEn = "Turkish Coffee", price = 35, currency = "EGP", categoryId = drinks, barcode = "C-100", etaItemCode = "" }));
        Assert.Equal(35m, updated.GetProperty("price").GetDecimal());

        // Deactivation takes a reason and reports isActive false. Deactivated products must drop
        // out of the sellable index. After reactivation the earlier update still holds, as the
        // Turkish Coffee name shows.
        foreach (var id in new[] { coffee, tea })
            Assert.False((await Post(c, $"/api/catalog/products/{id}/deactivate", new { reason = "season" })).GetProperty("isActive").GetBoolean());
        var sellable = Items(await Get(c, "/api/catalog/products/index")).Select(Id).ToList();
        Assert.DoesNotContain(coffee, sellable);
        Assert.DoesNotContain(tea, sellable);
        foreach (var id in new[] { coffee, tea })
            Assert.True((await Post(c, $"/api/catalog/products/{id}/reactivate", new { })).GetProperty("isActive").GetBoolean());
        Assert.Equal("Turkish Coffee", (await Get(c, $"/api/catalog/products/{coffee}")).GetProperty("nameEn").GetString());

        // Refused: a barcode another product uses, an empty name, an inventory SKU already taken.
        Assert.Equal("BARCODE_TAKEN", await ApiHost.ErrorCodeAsync(await c.PostAsJsonAsync("/api/catalog/products",
            new { nameAr = "قهوة ٢", nameEn = "Coffee 2", productType = 0, price = 1, currency = "EGP", categoryId = drinks, barcode = "C-100", etaItemCode = "" })));
        Assert.Equal("VALIDATION_ERROR", await ApiHost.ErrorCodeAsync(await c.PostAsJsonAsync("/api/catalog/products",
            new { nameAr = "", nameEn = "", productType = 0, price = 1, currency = "EGP", categoryId = drinks, barcode = "C-109", etaItemCode = "" })));
        // SKU-BEANS is created once here, so the next item posted with the same SKU is refused.
        var branch = await BranchAsync(c);
        await Item(c, branch, "بن", "Beans", "SKU-BEANS");
        Assert.Equal("INVENTORY_SKU_TAKEN", await ApiHost.ErrorCodeAsync(await c.PostAsJsonAsync("/api/inventory/items",
            ItemBody(branch, await PcsAsync(c), "بن ٢", "Beans 2", "SKU-BEANS"))));
    }

    [Fact]
    public async Task Daily_availability_counts_down_on_sale_and_refuses_when_sold_out()
    {
        var c = await host.OwnerAsync();
        var branch = await BranchAsync(c);
        var bakery = Id(await Post(c, "/api/catalog/categories", new { nameAr = "مخبوزات", nameEn = "Bakery", sortOrder = 3 }));
        var croissant = Id(await Product(c, "كرواسون", "Croissant", 15, bakery, "D-200"));
        var cake = Id(await Product(c, "كعكة", "Cake", 50, bakery, "D-201"));
        // Croissant resets to 3 and cake carries over from an opening 1. Both block overselling
        // and apply to today.
        await Put(c, $"/api/catalog/products/{croissant}/daily-availability/{branch}", new { policy = "Reset", resetQuantity = 3, overSell = "Block", isActive = true, openingQuantity = 3, applyToToday = true });
        await Put(c, $"/api/catalog/products/{cake}/daily-availability/{branch}", new { policy = "CarryOver", resetQuantity = 0, overSell = "Block", isActive = true, openingQuantity = 1, applyToToday = true });

        // Opening a shift comes before creating a ticket at the branch.
        await OpenShiftAsync(c, branch);
        var ticket = Id(await Post(c, "/api/pos/tickets", new { branchId = branch }));
        await AddLine(c, ticket, croissant, 2);
        await AddLine(c, ticket, cake, 1);
        // Adding lines already counts down before any payment: croissant 3 − 2 = 1 and cake 1 − 1
        // = 0.
        Assert.Equal(1m, await RemainingAsync(c, branch, croissant));
        Assert.Equal(0m, await RemainingAsync(c, branch, cake));

        // With Block, cake asks for 1 against 0 left and croissant for 2 against 1 left. Both are
        // refused outright rather than capped.
        foreach (var (product, quantity) in new[] { (cake, 1), (croissant, 2) })
            Assert.Equal("DAILY_QUANTITY_EXHAUSTED", await ApiHost.ErrorCodeAsync(await c.PostAsJsonAsync(
                $"/api/pos/tickets/{ticket}/orders", new { productId = product, quantity, modifiers = Array.Empty<object>() })));

        // Setting remaining to 2 by hand lets one more cake sell, leaving 1.
        await Post(c, $"/api/pos/daily-availability/{cake}/set", new { remaining = 2, branchId = branch });
        await AddLine(c, ticket, cake, 1);
        Assert.Equal(1m, await RemainingAsync(c, branch, cake));

        // A till closes and reopens the day with no body: the branch is the tenant's.
        foreach (var step in new[] { "close-day", "reopen-day" })
        {
            var r = await c.PostAsync($"/api/pos/daily-availability/{step}", null);
            Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task Inventory_opening_count_transfer_waste_levels_movements_and_reports()
    {
        var c = await host.OwnerAsync();
        var branch = await BranchAsync(c);
        var pcs = await PcsAsync(c);
        var grocery = Id(await Post(c, "/api/catalog/categories", new { nameAr = "بقالة", nameEn = "Grocery", sortOrder = 4 }));
        var rice = Id(await Product(c, "أرز", "Rice", 40, grocery, "I-300"));
        var sugar = Id(await Product(c, "سكر", "Sugar", 30, grocery, "I-301"));
        var back = Id(await Post(c, "/api/catalog/stores", new { branchId = branch, name = "Back store" }));
        // The one store flagged isMain; Single throws if the listing has none or several.
        var main = Items(await Get(c, "/api/catalog/stores")).Where(s => s.GetProperty("isMain").GetBoolean()).Select(Id).Single();

        // Opening rows name products by English name or by barcode: rice 20 at cost 25 and sugar
        // 10 at cost 18. Both rows must succeed.
        var opening = await Post(c, "/api/inventory/opening-stock", new { rows = new[] { new { product = "Rice", quantity = 20, cost = 25 }, new { product = "I-301", quantity = 10, cost = 18 } } });
        Assert.Equal(2, opening.GetProperty("successCount").GetInt32());
        // Each product's inventoryItemId is read back for the item-based endpoints below.
        var riceItem = (await Get(c, $"/api/catalog/products/{rice}")).GetProperty("inventoryItemId").GetGuid();
        var sugarItem = (await Get(c, $"/api/catalog/products/{sugar}")).GetProperty("inventoryItemId").GetGuid();

        var count = Id(await Post(c, "/api/procurement/stock-counts", new { branchId = branch, countType = "Cycle", notes = "monthly" }));
        // The count finds rice at 18 (2 short) and sugar at 11 (1 over). Approving it adjusts
        // stock, as the levels below show.
        await Post(c, $"/api/procurement/stock-counts/{count}/lines", new { inventoryItemId = riceItem, physicalQuantity = 18 });
        await Post(c, $"/api/procurement/stock-counts/{count}/lines", new { inventoryItemId = sugarItem, physicalQuantity = 11 });
        await Post(c, $"/api/procurement/stock-counts/{count}/submit", new { });
        var approved = await Post(c, $"/api/procurement/stock-counts/{count}/approve", new { });
        Assert.Equal("Approved", approved.GetProperty("status").GetString());
        Assert.Equal(68m, approved.GetProperty("totalVarianceValue").GetDecimal()); // 2 x 25 short + 1 x 18 over

        // The repost below reuses this body with the same idempotencyKey tr-1.
        var transferBody = new
        {
            sourceBranchId = branch, sourceStoreId = main, destinationBranchId = branch, destinationStoreId = back, idempotencyKey = "tr-1",
            lines = new[] { new { inventoryItemId = riceItem, uomId = pcs, quantity = 5 }, new { inventoryItemId = sugarItem, uomId = pcs, quantity = 3 } },
        };
        var transfer = await Post(c, "/api/inventory/transfers", transferBody);
        // Carrying cost is 5 × 25 + 3 × 18 = 125 + 54 = 179, at the costs the opening stock set.
        Assert.Equal(179m, transfer.GetProperty("carryingCost").GetDecimal());
        Assert.Equal(Id(transfer), Id(await Post(c, "/api/inventory/transfers", transferBody))); // a repost moves nothing twice

        // Rice waste sent without a storeId comes off the main store, and sugar waste comes off
        // the back store, as the levels below show.
        await Post(c, $"/api/inventory/items/{riceItem}/waste", new { branchId = branch, quantity = 1, uomId = pcs, reason = "torn bag" });
        await Post(c, $"/api/inventory/items/{sugarItem}/waste", new { branchId = branch, quantity = 2, uomId = pcs, reason = "wet", storeId = back });

        await SellAsync(c, branch, (rice, 2, null), (sugar, 1, null));

        // Keyed by item and store, since each item now has stock in both stores.
        var levels = Items(await Get(c, $"/api/inventory/stock-levels?branchId={branch}&pageSize=100"))
            .Where(s => s.GetProperty("itemId").GetGuid() == riceItem || s.GetProperty("itemId").GetGuid() == sugarItem)
            .ToDictionary(s => (s.GetProperty("itemId").GetGuid(), s.GetProperty("storeId").GetGuid()), s => s.GetProperty("currentStock").GetDecimal());
        Assert.Equal(10m, levels[(riceItem, main)]);  // 20 - 2 counted - 5 moved - 1 wasted - 2 sold
        // Rice in the back store is the 5 moved in. Sugar there is 3 moved in minus 2 wasted = 1.
        Assert.Equal(5m, levels[(riceItem, back)]);
        Assert.Equal(7m, levels[(sugarItem, main)]);  // 10 + 1 counted - 3 moved - 1 sold
        Assert.Equal(1m, levels[(sugarItem, back)]);

        var riceMoves = Items(await Get(c, $"/api/inventory/movements?itemId={riceItem}&pageSize=50")).Select(m => m.GetProperty("type").GetString()).ToList();
        // Movements come back newest first, so the reversed list reads oldest first: receipt,
        // count adjustment, both transfer legs, waste, sale.
        Assert.Equal(["Receive", "Adjust", "TransferOut", "TransferIn", "Waste", "SaleDeduction"], riceMoves.AsEnumerable().Reverse());

        var valuation = await Get(c, "/api/reports/inventory/stock-valuation");
        var valued = Items(valuation.GetProperty("items")).Where(i => Id(i, "itemId") == riceItem || Id(i, "itemId") == sugarItem).ToList();
        // Rice 10 + 5 = 15 at 25 and sugar 7 + 1 = 8 at 18 give 375 + 144 = 519.
        Assert.Equal(15m * 25 + 8m * 18, valued.Sum(i => i.GetProperty("stockValue").GetDecimal()));
        var cogs = Items((await Get(c, "/api/reports/inventory/cogs")).GetProperty("items"))
            .Where(i => Id(i, "productId") == rice || Id(i, "productId") == sugar).ToList();
        // Cost of the sale alone: 2 rice at 25 plus 1 sugar at 18 = 68.
        Assert.Equal(2m * 25 + 18, cogs.Sum(i => i.GetProperty("totalCogs").GetDecimal()));
    }

    [Fact]
    public async Task Opening_stock_into_a_negative_store_repays_the_deficit_out_of_the_new_lot()
    {
        var c = await host.OwnerAsync();
        var branch = await BranchAsync(c);
        // FIFO costing with negative stock allowed, so the sale below takes the item to −2 before
        // any stock exists.
        var item = await Item(c, branch, "زيت", "Oil", "OIL-FIFO", costing: "FIFO", allowNegativeStock: true);
        var category = Id(await Post(c, "/api/catalog/categories", new { nameAr = "زيوت", nameEn = "Oils", sortOrder = 5 }));
        var oil = Id(await Product(c, "زيت", "Cooking Oil", 60, category, "O-400", inventoryItemId: item));
        await SellAsync(c, branch, (oil, 2, null));

        // Opening 10 onto −2 gives 8. The lots must hold the same 8 rather than the full 10, so
        // the deficit is repaid out of the new lot.
        await Post(c, "/api/inventory/opening-stock", new { rows = new[] { new { product = "O-400", quantity = 10, cost = 40 } } });
        var stock = Items(await Get(c, $"/api/inventory/stock-levels?inventoryItemId={item}")).Single().GetProperty("currentStock").GetDecimal();
        var lots = Items(await Get(c, $"/api/inventory/batches?branchId={branch}&pageSize=100")).Where(b => Id(b, "inventoryItemId") == item);
        Assert.Equal(8m, stock);
        Assert.Equal(stock, lots.Sum(b => b.GetProperty("remainingQuantity").GetDecimal()));
    }

    [Fact]
    public async Task Procurement_partial_receipt_invoice_and_supplier_return_move_stock_and_statement()
    {
        var c = await host.OwnerAsync();
        var branch = await BranchAsync(c);
        var pcs = await PcsAsync(c);
        var flour = await Item(c, branch, "دقيق", "Flour", "P-FLOUR");
        var ghee = await Item(c, branch, "سمن", "Ghee", "P-GHEE");
        var supplier = Id(await Post(c, "/api/procurement/suppliers", new { nameAr = "مورد", nameEn = "Supplier A", phone = "0100", paymentTerms = "30 days" }));

        var po = await Post(c, "/api/procurement/purchase-orders", new
        {
            poNumber = "PO-1", supplierId = supplier, branchId = branch,
            lines = new[] { new { inventoryItemId = flour, quantity = 10, uomId = pcs, unitCost = 12 }, new { inventoryItemId = ghee, quantity = 4, uomId = pcs, unitCost = 50 } },
        });
        var poId = Id(po);
        var flourLine = Items(po.GetProperty("lines")).Single(l => Id(l, "inventoryItemId") == flour).GetProperty("id").GetGuid();
        var gheeLine = Items(po.GetProperty("lines")).Single(l => Id(l, "inventoryItemId") == ghee).GetProperty("id").GetGuid();
        // The order is approved before any receiving; only the success status is checked.
        Assert.True((await c.PostAsync($"/api/procurement/purchase-orders/{poId}/approve", null)).IsSuccessStatusCode);
        await Post(c, $"/api/procurement/purchase-orders/{poId}/lines/{flourLine}/receive", new { quantityReceived = 6 });
        // Flour is received 6 of 10 and ghee 4 of 4, so the order stays PartiallyReceived.
        po = await Post(c, $"/api/procurement/purchase-orders/{poId}/lines/{gheeLine}/receive", new { quantityReceived = 4 });
        Assert.Equal("PartiallyReceived", po.GetProperty("status").GetString());

        // The rest of the flour (4 paid + 1 bonus) arrives on the invoice, with 2 more ghee.
        var invoice = await Post(c, "/api/procurement/purchase-invoices", new
        {
            supplierId = supplier, branchId = branch, purchaseOrderId = poId, supplierInvoiceNumber = "S-77",
            lines = new object[]
            {
                new { inventoryItemId = flour, uomId = pcs, quantity = 4, bonusQuantity = 1, unitPrice = 12, lineDiscount = 0, purchaseOrderLineId = flourLine },
                new { inventoryItemId = ghee, uomId = pcs, quantity = 2, bonusQuantity = 0, unitPrice = 55, lineDiscount = 0 },
            },
        });
        // Net is 4 × 12 + 2 × 55 = 48 + 110 = 158, with the bonus flour not charged. The flour
        // line points at its order line, bringing it to 6 + 4 = 10, and the order turns Received.
        Assert.Equal(158m, invoice.GetProperty("netTotal").GetDecimal());
        Assert.Equal("Received", (await Get(c, $"/api/procurement/purchase-orders/{poId}")).GetProperty("status").GetString());

        var invoiceFlourLine = Items(invoice.GetProperty("lines")).Single(l => Id(l, "inventoryItemId") == flour).GetProperty("id").GetGuid();
        // Returns 2 flour at the invoice price 12 = 24, tied to the invoice line.
        await Post(c, "/api/procurement/supplier-returns", new
        {
            supplierId = supplier, branchId = branch, reason = "Damaged", purchaseInvoiceId = Id(invoice),
            lines = new[] { new { inventoryItemId = flour, uomId = pcs, quantity = 2, pricePreset = "Invoice", purchaseInvoiceLineId = invoiceFlourLine } },
        });
        // 1 ghee returned at an explicit 50 with no invoice link.
        await Post(c, "/api/procurement/supplier-returns", new
        { supplierId = supplier, branchId = branch, reason = "Wrong", lines = new[] { new { inventoryItemId = ghee, uomId = pcs, quantity = 1, unitPrice = 50 } } });
        // The first payment method with tenderType 1 pays 30 from an External source.
        var card = Items(await Get(c, "/api/settings/payment-methods")).First(m => m.GetProperty("tenderType").GetInt32() == 1);
        await Post(c, $"/api/procurement/suppliers/{supplier}/payments", new { branchId = branch, amount = 30, source = "External", paymentMethodId = Id(card) });

        Assert.Equal(9m, await StockAsync(c, flour));  // 6 + 5 - 2
        Assert.Equal(5m, await StockAsync(c, ghee));   // 4 + 2 - 1
        var statement = await Get(c, $"/api/procurement/suppliers/{supplier}/statement");
        Assert.Equal(["Purchase", "Return", "Return", "Payment"], Items(statement.GetProperty("lines").GetProperty("items")).Select(l => l.GetProperty("type").GetString()));
        // Closing balance is 158 − 24 − 50 − 30 = 54. The statement lines must appear in the order
        // they were posted.
        Assert.Equal(158m - 24 - 50 - 30, statement.GetProperty("closing").GetDecimal());
    }

    [Fact]
    public async Task Pharmacy_batches_sell_first_expiry_first_and_controlled_items_notify_admins()
    {
        var c = await host.OwnerAsync();
        var branch = await BranchAsync(c);
        var pcs = await PcsAsync(c);
        // Pharmacy endpoints answer FEATURE_DISABLED until the feature is enabled. After that the
        // recall list answers normally.
        Assert.Equal("FEATURE_DISABLED", await ApiHost.ErrorCodeAsync(await c.GetAsync("/api/pharmacy/recalls")));
        await Post(c, "/api/entities/features", new { featureName = "Pharmacy", isEnabled = true });
        await Get(c, "/api/pharmacy/recalls");

        var medicine = Id(await Post(c, "/api/catalog/categories", new { nameAr = "أدوية", nameEn = "Medicine", sortOrder = 6 }));
        // Batch tracking with FEFO costing for both medicines.
        var panadolItem = await Item(c, branch, "بنادول", "Panadol", "PH-PAN", "Batch", "FEFO");
        var amoxilItem = await Item(c, branch, "اموكسيل", "Amoxil", "PH-AMX", "Batch", "FEFO");
        // Panadol gets two lots, with P-SOON expiring before P-LATE; amoxil gets one lot.
        foreach (var (item, batch, expiry, quantity) in new[] { (panadolItem, "P-LATE", "2030-06-30", 10), (panadolItem, "P-SOON", "2029-01-31", 5), (amoxilItem, "A-1", "2029-09-30", 8) })
            await Post(c, $"/api/inventory/items/{item}/receive", new { branchId = branch, quantity, uomId = pcs, costPerUnit = 10, batchNumber = batch, expiryDate = expiry, reference = "GRN-1" });
        var panadol = Id(await Product(c, "بنادول", "Panadol", 30, medicine, "PH-1", inventoryItemId: panadolItem));
        var amoxil = Id(await Product(c, "اموكسيل", "Amoxil", 60, medicine, "PH-2", inventoryItemId: amoxilItem));

        // 7 panadol take all 5 of P-SOON and 2 from P-LATE, leaving P-LATE at 8. Amoxil lot A-1
        // drops from 8 to 7. The order line names the first lot drawn.
        var sold = await SellAsync(c, branch, (panadol, 7, null), (amoxil, 1, null));
        Assert.Equal("P-SOON", Items(sold.GetProperty("orderLines")).Single(l => Id(l, "productId") == panadol).GetProperty("batchNumber").GetString());
        var taken = Items(await Get(c, $"/api/inventory/movements?itemId={panadolItem}&type=SaleDeduction"))
            .ToDictionary(m => m.GetProperty("batchNumber").GetString()!, m => m.GetProperty("quantity").GetDecimal());
        Assert.Equal(new Dictionary<string, decimal> { ["P-SOON"] = -5, ["P-LATE"] = -2 }, taken);
        var lots = Items(await Get(c, $"/api/inventory/batches?branchId={branch}&pageSize=100"))
            .ToDictionary(b => b.GetProperty("batchNumber").GetString()!, b => b.GetProperty("remainingQuantity").GetDecimal());
        Assert.Equal(8m, lots["P-LATE"]);
        Assert.Equal(7m, lots["A-1"]);
        // Recalling P-LATE affects its 8 remaining units. After it is resolved, the only recall in
        // the shared database reads Resolved.
        var recall = await Post(c, "/api/pharmacy/recalls", new { lotNumber = "P-LATE", reason = "contaminated" });
        Assert.Equal(8m, recall.GetProperty("affectedQuantity").GetDecimal());
        await Post(c, $"/api/pharmacy/recalls/{Id(recall)}/resolve", new { notes = "sent back" });
        Assert.Equal("Resolved", Items(await Get(c, "/api/pharmacy/recalls")).Single().GetProperty("status").GetString());

        // No endpoint flags an item as a controlled substance; the test sets the stored flag.
        await using (var db = new SqliteConnection($"Data Source={host.DbPath}"))
        {
            await db.OpenAsync();
            var update = db.CreateCommand();
            // upper on both sides makes the match independent of how the stored Id text is cased.
            // The assertion requires exactly one row changed.
            update.CommandText = "UPDATE inventory_items SET IsControlledSubstance = 1 WHERE upper(Id) = upper($id)";
            update.Parameters.AddWithValue("$id", amoxilItem.ToString());
            Assert.Equal(1, await update.ExecuteNonQueryAsync());
        }
        var adminRole = Items(await Get(c, "/api/roles")).Single(r => r.GetProperty("name").GetString() == "Admin");
        // A second user with the Admin role and no extra permissions, to show the alert reaches an
        // admin other than the owner.
        await Post(c, "/api/users", new { email = "pharmacist@shop.test", fullName = "Pharmacist", password = "Pharm#Pass123", permissions = Array.Empty<string>(), roleId = Id(adminRole) });

        // Only the amoxil waste touches a flagged item. The panadol waste must raise no alert, so
        // each admin sees exactly one, naming RecordWasteCommand.
        await Post(c, $"/api/inventory/items/{amoxilItem}/waste", new { branchId = branch, quantity = 1, uomId = pcs, reason = "broken" });
        await Post(c, $"/api/inventory/items/{panadolItem}/waste", new { branchId = branch, quantity = 1, uomId = pcs, reason = "broken" });

        var pharmacist = host.Bearer((await host.LoginAsync("pharmacist@shop.test", "Pharm#Pass123")).GetProperty("accessToken").GetString()!);
        foreach (var admin in new[] { c, pharmacist })
        {
            var alerts = Items((await Get(admin, "/api/notifications/")).GetProperty("items")).Where(n => n.GetProperty("source").GetString() == "ControlledSubstance").ToList();
            Assert.Single(alerts);
            Assert.Contains("RecordWasteCommand", alerts[0].GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task Electronics_serials_received_and_sold_and_rma_moves_through_its_statuses()
    {
        var c = await host.OwnerAsync();
        var branch = await BranchAsync(c);
        var pcs = await PcsAsync(c);
        Assert.Equal("FEATURE_DISABLED", await ApiHost.ErrorCodeAsync(await c.GetAsync("/api/electronics/warranty")));
        await Post(c, "/api/entities/features", new { featureName = "Electronics", isEnabled = true });

        var phones = Id(await Post(c, "/api/catalog/categories", new { nameAr = "هواتف", nameEn = "Phones", sortOrder = 7 }));
        // Serial tracking with a 12-month warranty; the receipt lists one serial for each unit
        // received.
        var item = await Item(c, branch, "هاتف", "Phone X", "EL-PHX", "Serial", warrantyPeriodMonths: 12);
        await Post(c, $"/api/inventory/items/{item}/receive", new
        { branchId = branch, quantity = 3, uomId = pcs, costPerUnit = 5000, batchNumber = "", reference = "GRN-2", serialNumbers = new[] { "SN-001", "SN-002", "SN-003" } });
        var phone = Id(await Product(c, "هاتف", "Phone X", 7000, phones, "EL-1", inventoryItemId: item));

        // Two single-unit lines, each naming the serial sold; SN-001 stays Available.
        await SellAsync(c, branch, (phone, 1, "SN-002"), (phone, 1, "SN-003"));
        Assert.Equal(new Dictionary<string, string> { ["SN-001"] = "Available", ["SN-002"] = "Sold", ["SN-003"] = "Sold" }, await SerialsAsync(c, item, branch));
        var warranty = await Get(c, $"/api/electronics/warranty?itemId={item}");
        // The summary counts 3 active warranties for the item, though only two units are sold.
        Assert.Equal(3, warranty.GetProperty("summary").GetProperty("activeWarranty").GetInt32());

        var repaired = await Post(c, "/api/electronics/rma", new { serialNumberRecordId = None, serialNumber = "SN-002", defectDescription = "screen flicker" });
        // Each action returns the RMA with its new status. The repair path runs approve,
        // start-repair, mark-repaired, close; the scrap path replaces the repair steps with
        // mark-scrapped.
        foreach (var (action, status) in new[] { ("approve", "Approved"), ("start-repair", "InRepair"), ("mark-repaired", "Repaired"), ("close", "Closed") })
            Assert.Equal(status, (await Post(c, $"/api/electronics/rma/{Id(repaired)}/status", new { action })).GetProperty("status").GetString());
        var scrapped = await Post(c, "/api/electronics/rma", new { serialNumberRecordId = None, serialNumber = "SN-003", defectDescription = "dead" });
        foreach (var (action, status) in new[] { ("approve", "Approved"), ("mark-scrapped", "Scrapped"), ("close", "Closed") })
            Assert.Equal(status, (await Post(c, $"/api/electronics/rma/{Id(scrapped)}/status", new { action })).GetProperty("status").GetString());
        // Approving an RMA that is already closed is refused with RMA_NOT_PENDING.
        Assert.Equal("RMA_NOT_PENDING", await ApiHost.ErrorCodeAsync(await c.PostAsJsonAsync($"/api/electronics/rma/{Id(scrapped)}/status", new { action = "approve" })));

        // The repaired unit is back on the shelf; the scrapped one is not.
        var serials = await SerialsAsync(c, item, branch);
        Assert.Equal("Available", serials["SN-002"]);
        Assert.NotEqual("Available", serials["SN-003"]);
        // totalCount covers both RMAs for the item.
        Assert.Equal(2, (await Get(c, $"/api/electronics/rma?itemId={item}")).GetProperty("totalCount").GetInt32());
    }

    // ---- helpers ----

    private static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();
    private static Guid Id(JsonElement e, string name) => e.GetProperty(name).GetGuid();

    /// <summary>
    /// Accepts either a bare array or a paged object holding items, since endpoints answer in both
    /// shapes.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement e) =>
        e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : e.GetProperty("items").EnumerateArray();

    private static async Task<JsonElement> Get(HttpClient c, string url) => await ApiHost.DataAsync(await c.GetAsync(url));
    private static async Task<JsonElement> Post(HttpClient c, string url, object body) => await ApiHost.DataAsync(await c.PostAsJsonAsync(url, body));
    private static async Task<JsonElement> Put(HttpClient c, string url, object body) => await ApiHost.DataAsync(await c.PutAsJsonAsync(url, body));

    /// <summary>
    /// First branch in the listing; every test works in that one branch.
    /// </summary>
    private static async Task<Guid> BranchAsync(HttpClient c) => Id((await Get(c, "/api/catalog/branches"))[0]);

    /// <summary>
    /// The one unit named pcs; Single throws if there are none or several.
    /// </summary>
    private static async Task<Guid> PcsAsync(HttpClient c) =>
        Id(Items(await Get(c, "/api/inventory/uoms")).Single(u => u.GetProperty("name").GetString() == "pcs"));

    /// <summary>
    /// Products are always priced in EGP with an empty ETA item code. inventoryItemId is null
    /// unless a test passes an item.
    /// </summary>
    private static Task<JsonElement> Product(HttpClient c, string nameAr, string nameEn, decimal price, Guid category, string barcode,
        int productType = 0, Guid? inventoryItemId = null) =>
        Post(c, "/api/catalog/products", new { nameAr, nameEn, productType, price, currency = "EGP", categoryId = category, barcode, etaItemCode = "", inventoryItemId });

    /// <summary>
    /// A stocked item with zero min, max and reorder levels. It stays separate from Item so a test
    /// can post it directly and read the error code.
    /// </summary>
    private static object ItemBody(Guid branch, Guid pcs, string nameAr, string nameEn, string sku, string tracking = "Basic",
        string costing = "WeightedAverage", bool allowNegativeStock = false, int? warrantyPeriodMonths = null) =>
        new
        {
            nameAr, nameEn, description = "", trackingMode = tracking, itemType = "Stocked", baseUomId = pcs, sku, allowNegativeStock,
            branchId = branch, minStockLevel = 0, maxStockLevel = 0, reorderPoint = 0, costingMethod = costing, warrantyPeriodMonths,
        };

    private static async Task<Guid> Item(HttpClient c, Guid branch, string nameAr, string nameEn, string sku, string tracking = "Basic",
        string costing = "WeightedAverage", bool allowNegativeStock = false, int? warrantyPeriodMonths = null) =>
        Id(await Post(c, "/api/inventory/items", ItemBody(branch, await PcsAsync(c), nameAr, nameEn, sku, tracking, costing, allowNegativeStock, warrantyPeriodMonths)));

    /// <summary>
    /// Sums currentStock across every store row, so the total covers the main and back stores.
    /// </summary>
    private static async Task<decimal> StockAsync(HttpClient c, Guid item) =>
        Items(await Get(c, $"/api/inventory/stock-levels?inventoryItemId={item}")).Sum(s => s.GetProperty("currentStock").GetDecimal());

    private static async Task<Dictionary<string, string>> SerialsAsync(HttpClient c, Guid item, Guid branch) =>
        Items(await Get(c, $"/api/inventory/items/{item}/serials?branchId={branch}"))
            .ToDictionary(s => s.GetProperty("serialNumber").GetString()!, s => s.GetProperty("status").GetString()!);

    /// <summary>
    /// The single daily-availability row for the product at the branch.
    /// </summary>
    private static async Task<decimal> RemainingAsync(HttpClient c, Guid branch, Guid product) =>
        Items(await Get(c, $"/api/pos/daily-availability?branchId={branch}"))
            .Single(r => Id(r, "productId") == product).GetProperty("remaining").GetDecimal();

    private static Task<JsonElement> AddLine(HttpClient c, Guid ticket, Guid product, decimal quantity, string? serialNumber = null) =>
        Post(c, $"/api/pos/tickets/{ticket}/orders", new { productId = product, quantity, modifiers = Array.Empty<object>(), serialNumber });

    private static async Task OpenShiftAsync(HttpClient c, Guid branch)
    {
        // Opens a shift with opening balance 0 only when the branch has none, so later sales in
        // the shared database reuse the open shift.
        if ((await Get(c, $"/api/shifts/current?branchId={branch}")).ValueKind == JsonValueKind.Null)
            await Post(c, "/api/shifts", new { branchId = branch, openingBalance = 0 });
    }

    /// <summary>Sells the lines on one ticket, pays it in cash and closes it (stock leaves on close).</summary>
    private static async Task<JsonElement> SellAsync(HttpClient c, Guid branch, params (Guid Product, decimal Quantity, string? Serial)[] lines)
    {
        await OpenShiftAsync(c, branch);
        var ticket = await Post(c, "/api/pos/tickets", new { branchId = branch });
        foreach (var line in lines)
            ticket = await AddLine(c, Id(ticket), line.Product, line.Quantity, line.Serial);
        // The first payment method is taken as the cash tender.
        var cash = Items(await Get(c, "/api/settings/payment-methods")).First();
        await Post(c, $"/api/pos/tickets/{Id(ticket)}/payments", new
        {
            paymentMethodId = Id(cash).ToString(), paymentMethodName = cash.GetProperty("name").GetString(),
            amount = ticket.GetProperty("grandTotal").GetDecimal(), currency = "EGP",
        });
        return await ApiHost.DataAsync(await c.PostAsync($"/api/pos/tickets/{Id(ticket)}/close", null));
    }
}
