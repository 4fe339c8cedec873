/*
 * Checks that the settings API saves and returns ticket types, departments, payment methods and
 * tenant details, each created or changed and then read back through its list endpoint. The last
 * part deletes the tenant settings row straight from the host's SQLite file before each of two
 * settings saves, then checks that both saves still succeed and the tenant name is unchanged.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Alnerio.Api.Tests;

public sealed class SettingsTests(ApiHost host) : IClassFixture<ApiHost>
{
    /// <summary>
    /// True when the array holds an element with the given id whose named string property equals
    /// the value.
    /// </summary>
    private static bool Has(JsonElement list, Guid id, string property, string value) =>
        list.EnumerateArray().Any(e => e.GetProperty("id").GetGuid() == id && e.GetProperty(property).GetString() == value);

    [Fact]
    public async Task Ticket_types_departments_payment_methods_and_business_settings_are_read_and_changed()
    {
        var owner = await host.OwnerAsync();

        var ticketType = await ApiHost.DataAsync(await owner.PostAsJsonAsync("/api/settings/ticket-types", new
        {
            code = "home_delivery", nameAr = "توصيل", nameEn = "Delivery", color = "#112233", icon = "truck",
            scheduledAtMode = 0, requiresCustomer = true, requiresAddress = true, sortOrder = 5,
            defaultPrintTemplateId = (Guid?)null, ticketNumeratorId = (Guid?)null,
        }));
        var ticketTypeId = ticketType.GetProperty("id").GetGuid();
        // The update body has no code field, so only names and display fields change; the list
        // read afterwards must show the new English name.
        await ApiHost.DataAsync(await owner.PutAsJsonAsync($"/api/settings/ticket-types/{ticketTypeId}", new
        {
            nameAr = "توصيل", nameEn = "Home delivery", color = "#112233", icon = "truck",
            scheduledAtMode = 0, requiresCustomer = true, requiresAddress = true, sortOrder = 5,
            defaultPrintTemplateId = (Guid?)null,
        }));
        Assert.True(Has(await ApiHost.DataAsync(await owner.GetAsync("/api/settings/ticket-types")), ticketTypeId, "nameEn", "Home delivery"));

        // The department is tied to the ticket type just created.
        var department = await ApiHost.DataAsync(await owner.PostAsJsonAsync("/api/settings/departments", new
        {
            nameAr = "المخبز", nameEn = "Bakery", color = "#445566", icon = "bread", ticketTypeId,
            entryMode = 0, ticketNumeratorId = (Guid?)null, entityScreenIds = Array.Empty<Guid>(), sortOrder = 3,
        }));
        var departmentId = department.GetProperty("id").GetGuid();
        await ApiHost.DataAsync(await owner.PutAsJsonAsync($"/api/settings/departments/{departmentId}", new
        {
            nameAr = "المخبز", nameEn = "Bakery counter", color = "#445566", icon = "bread", ticketTypeId,
            entryMode = 0, ticketNumeratorId = (Guid?)null, entityScreenIds = Array.Empty<Guid>(), sortOrder = 3,
        }));
        Assert.True(Has(await ApiHost.DataAsync(await owner.GetAsync("/api/settings/departments")), departmentId, "nameEn", "Bakery counter"));

        var method = await ApiHost.DataAsync(await owner.PostAsJsonAsync("/api/settings/payment-methods",
            new { name = "Card", nameAr = "بطاقة", sortOrder = 2 }));
        var methodId = method.GetProperty("id").GetGuid();
        await ApiHost.DataAsync(await owner.PutAsJsonAsync($"/api/settings/payment-methods/{methodId}",
            new { name = "Debit card", nameAr = "بطاقة", isActive = true, sortOrder = 2 }));
        Assert.True(Has(await ApiHost.DataAsync(await owner.GetAsync("/api/settings/payment-methods")), methodId, "name", "Debit card"));

        // The tenant name read here is the one set up by the test host, before this test renames
        // it.
        var tenant = await ApiHost.DataAsync(await owner.GetAsync("/api/settings/tenant"));
        Assert.Equal("Corner Shop", tenant.GetProperty("name").GetString());
        // The rename also turns requireShiftForSales off, and the read that follows checks it
        // comes back false.
        await ApiHost.DataAsync(await owner.PutAsJsonAsync("/api/settings/tenant", new
        {
            name = "Corner Shop 2", nameAr = "متجر ٢", address = "1 Nile St", addressAr = "١ شارع النيل", phone = "0100000000",
            taxId = "123-456-789", logoUrl = (string?)null, receiptFooter = "Thanks", receiptFooterAr = "شكرا",
            baseCurrency = "EGP", defaultLanguage = "ar", requireShiftForSales = false, telemetryOptIn = false,
        }));
        tenant = await ApiHost.DataAsync(await owner.GetAsync("/api/settings/tenant"));
        Assert.Equal(("Corner Shop 2", "1 Nile St", false),
            (tenant.GetProperty("name").GetString(), tenant.GetProperty("address").GetString(), tenant.GetProperty("requireShiftForSales").GetBoolean()));

        // A shop with no settings row yet still saves its till and receipt-printing behaviour, and keeps its name.
        foreach (var (path, body) in new (string, object)[]
        {
            ("/api/settings/till-behaviour", new { showChangeDuePanel = false, changeDueAutoDismissSeconds = 5, confirmUnsentBeforePay = true, showTillModuleJumps = true, showClosedTodayTab = true, reopenHeldEntitiesPolicy = "ask" }),
            ("/api/settings/receipt-printing", new { autoPrintRefundSlip = true, autoPrintReturnSlip = false }),
        })
        {
            // The row is deleted each time before the PUT, and exactly one row must go: on the
            // second pass that row can only be the one the first PUT saved.
            await using (var db = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={host.DbPath}"))
            {
                await db.OpenAsync();
                var delete = db.CreateCommand();
                delete.CommandText = "DELETE FROM tenant_settings";
                Assert.Equal(1, await delete.ExecuteNonQueryAsync());
            }
            await ApiHost.DataAsync(await owner.PutAsJsonAsync(path, body));
        }
        // After both deletions and saves, the tenant name read back is still the one set by the
        // earlier rename.
        Assert.Equal("Corner Shop 2", (await ApiHost.DataAsync(await owner.GetAsync("/api/settings/tenant"))).GetProperty("name").GetString());
    }
}
